/*
 * XAML markup extension that turns its Source text into an embedded-resource ImageSource, or
 * returns null when Source is unset.
 */
namespace IxveTix.Helpers;

[ContentProperty(nameof(Source))]
public class ImageResourceExtension : IMarkupExtension
{
    public string Source { get; set; }

    public object ProvideValue(IServiceProvider serviceProvider)
    {
        if (Source == null) return null;

        return ImageSource.FromResource(Source);
    }
}
