/*
 * An Image with a bindable Tag for attaching any data, defaulting to an empty string, binding
 * two-way.
 */
namespace IxveTix.Controls;

class ImageWithTag : Image
{
    public static readonly BindableProperty TagProperty = BindableProperty.Create(
        "Tag", typeof(object), typeof(ImageWithTag), string.Empty, BindingMode.TwoWay);

    public object Tag
    {
        get { return GetValue(TagProperty); }
        set { SetValue(TagProperty, value); }
    }


}
