/*
 * Picker item that pairs an integer index with a title and displays as that title.
 */
using IxveTix.Controls;
using Microsoft.Maui.Graphics;
using Color = System.Drawing.Color;

namespace IxveTix;

public class IntValueData : CustomPickerDataItem
{
    public int Index { get; set; }
    public override string Title { get; set; }

    public override string ToString()
    {
        return Title.ToString();
    }
}
