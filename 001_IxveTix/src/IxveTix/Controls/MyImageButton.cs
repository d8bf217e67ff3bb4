using Microsoft.Maui.Layouts;

namespace IxveTix.Controls;

/// <summary>
/// Two images stacked over the same full bounds; the tap shows the second as the pressed look.
/// </summary>
public class MyImageButton : AbsoluteLayout
{
    private Image image1;
    private Image image2;

    public event Action<View> OnClick;

    public bool IsToggleMode { get; set; }

    public MyImageButton(string img1, string img2)
    {
        image1 = new Image()
        {
            Aspect = Aspect.AspectFit,
            Source = img1,
        };

        AbsoluteLayout.SetLayoutBounds(image1, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(image1, AbsoluteLayoutFlags.All);

        Children.Add(image1);

        image2 = new Image()
        {
            Aspect = Aspect.AspectFit,
            IsVisible = false,
            Source = img2,
        };

        AbsoluteLayout.SetLayoutBounds(image2, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(image2, AbsoluteLayoutFlags.All);

        Children.Add(image2);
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
        bool wasPressed = IsToggleMode && image2.IsVisible;
        image1.IsVisible = wasPressed;
        image2.IsVisible = !wasPressed;

        if (!IsToggleMode)
        {
            await Task.Delay(100);
            image1.IsVisible = true;
            image2.IsVisible = false;
        }

        // OnClick fires after the flash delay, not at the moment of the tap.
        OnClick?.Invoke(this);
    }
}
