/*
 * Adds a bindable Tag of any type to the library checkbox button, defaulting to an empty string
 * and bound one-way, so each box can carry caller data.
 */
using Microsoft.Maui.Controls;

namespace IxveTix.Controls
{
    class CheckBoxWithTag : DaldaDex.Controls.CheckboxButton
    {
        public CheckBoxWithTag()
        {
        }

        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }

        public static readonly BindableProperty TagProperty = BindableProperty.Create("Tag", typeof(object), typeof(CheckBoxWithTag), string.Empty, BindingMode.OneWay);
    }
}
