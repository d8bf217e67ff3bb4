/*
 * Button preset with the shared UIConst font, square corners and white text.
 */
using IxveTix.Helpers;

namespace IxveTix.Controls;

public class MyButton : Button
{
    public MyButton()
    {
        this.FontFamily = UIConst.FontFamily;
        this.CornerRadius = 0;
        this.TextColor = Colors.White; 
    }
}
