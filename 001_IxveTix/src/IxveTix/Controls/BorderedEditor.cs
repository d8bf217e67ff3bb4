/*
 * Editor that sets the shared UIConst font family and attaches a BorderedEffect when constructed.
 */
using IxveTix.Helpers;

namespace IxveTix.Controls;

public class BorderedEditor : Editor
{
    public BorderedEditor()
    {
        FontFamily = UIConst.FontFamily;
        Effects.Add(new BorderedEffect());
    }
}
