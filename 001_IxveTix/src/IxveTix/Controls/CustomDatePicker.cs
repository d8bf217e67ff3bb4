/*
 * Date picker with side margins that records in HasChangedValue whether a date has been picked
 * since creation; nothing here resets the flag.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace IxveTix.Controls
{
    public class CustomDatePicker : DatePicker
    {
        public CustomDatePicker()
        {
            DateSelected += (object o, DateChangedEventArgs arg) =>
            {
                HasChangedValue = true;
            };
            Margin = new Thickness(20, 0, 20, 0);
        }

        public bool HasChangedValue { get; set; }
    }
}
