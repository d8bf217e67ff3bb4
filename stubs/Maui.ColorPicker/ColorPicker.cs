// Stand-in for the Maui.ColorPicker package: only the members the app calls.
// Nothing is drawn; a driver picks a colour by setting PickedColor, as a touch on the spectrum would.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Maui.ColorPicker
{
    public enum ColorFlowDirection
    {
        Horizontal
    }

    public enum ColorSpectrumStyle
    {
        TintToHueToShadeStyle
    }

    public class PickedColorChangedEventArgs : EventArgs
    {
        public PickedColorChangedEventArgs(Color newPickedColorValue)
        {
            NewPickedColorValue = newPickedColorValue;
        }

        public Color NewPickedColorValue { get; }
    }

    public class ColorPicker : View
    {
        public static readonly BindableProperty PickedColorProperty = BindableProperty.Create(nameof(PickedColor), typeof(Color), typeof(ColorPicker), Colors.Black,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var picker = (ColorPicker)bindable;
                picker.PickedColorChanged?.Invoke(picker, new PickedColorChangedEventArgs((Color)newValue));
            });

        public event EventHandler<PickedColorChangedEventArgs> PickedColorChanged;

        public Color PickedColor
        {
            get => (Color)GetValue(PickedColorProperty);
            set => SetValue(PickedColorProperty, value);
        }

        public ColorFlowDirection ColorFlowDirection { get; set; }

        public ColorSpectrumStyle ColorSpectrumStyle { get; set; }
    }
}
