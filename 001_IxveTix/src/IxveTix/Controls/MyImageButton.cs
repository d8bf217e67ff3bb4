/*
 * An image button made of two pictures stacked to fill the whole layout, with the pressed picture
 * hidden at first. Each tap swaps which picture shows and then raises OnClick with the button
 * itself.
 */
using Microsoft.Maui.Layouts;

namespace IxveTix.Controls;

public class MyImageButton : AbsoluteLayout
{
    private Image normalImage;
    private Image pressedImage;

    public event Action<View> OnClick;

    public bool IsToggleMode { get; set; }

    public MyImageButton(string normalSource, string pressedSource)
    {
        normalImage = new Image()
        {
            Aspect = Aspect.AspectFit,
            Source = normalSource,
        };

        // Proportional bounds (0, 0, 1, 1) with the All flag make each image cover the whole
        // button.
        AbsoluteLayout.SetLayoutBounds(normalImage, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(normalImage, AbsoluteLayoutFlags.All);

        Children.Add(normalImage);

        pressedImage = new Image()
        {
            Aspect = Aspect.AspectFit,
            IsVisible = false,
            Source = pressedSource,
        };

        AbsoluteLayout.SetLayoutBounds(pressedImage, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(pressedImage, AbsoluteLayoutFlags.All);

        Children.Add(pressedImage);
        GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(OnTap)
        });
    }

    /// <summary>
    /// In toggle mode each tap switches between the two images, so the pressed image stays shown
    /// until the next tap. Otherwise it flashes for 100 ms.
    /// </summary>
    private async void OnTap()
    {        
        // Toggle mode: the first tap gives wasPressed false, which shows the pressed image, and
        // the next tap gives true, which restores the normal one. Without toggle mode wasPressed
        // is always false.
        bool wasPressed = IsToggleMode && pressedImage.IsVisible;
        normalImage.IsVisible = wasPressed;
        pressedImage.IsVisible = !wasPressed;

        if (!IsToggleMode)
        {
            await Task.Delay(100);
            normalImage.IsVisible = true;
            pressedImage.IsVisible = false;
        }

        // Outside toggle mode, handlers run only after the 100 ms delay and see the normal image
        // again.
        OnClick?.Invoke(this);
    }
}
