/*
 * Label with the shared UIConst font and a free Tag object.
 */
using IxveTix.Helpers;

namespace IxveTix.Controls;

public class MyLabel : Label
{
    public MyLabel() 
    {
        this.FontFamily = UIConst.FontFamily;
    }

    public object Tag { get; set; }
}
