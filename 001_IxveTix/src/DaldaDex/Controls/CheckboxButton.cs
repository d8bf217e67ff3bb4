/*
 * Shows one of two images and flips its state when tapped while enabled, keeping the state in a
 * two-way bindable property. Every change passes through OnIsCheckedChanged, which swaps the image
 * and raises CheckedChanged unless SetCheckedNoEvent has set noEvent around its own assignment.
 * Subclasses supply their own image pair.
 */
using System;
using Microsoft.Maui.Controls;

namespace DaldaDex.Controls
{
    public class CheckboxButton : Image
    {
        /// <summary>
        /// The default false matches the unchecked image set in the constructor. The change
        /// callback runs only when the value differs, so assigning the current state swaps nothing
        /// and raises no event.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(Checked), typeof(bool), typeof(CheckboxButton), false, BindingMode.TwoWay, propertyChanged: OnIsCheckedChanged);

        private readonly string checkedImage;
        private readonly string uncheckedImage;
        private bool noEvent;

        // Raised on every change of Checked, by a tap, the setter or a binding, with the new state.
        public event EventHandler<bool> CheckedChanged;

        public bool Checked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public CheckboxButton() : this("checked_checkbox.png", "unchecked_checkbox.png")
        {
        }

        protected CheckboxButton(string checkedImage, string uncheckedImage)
        {
            this.checkedImage = checkedImage;
            this.uncheckedImage = uncheckedImage;
            this.HeightRequest = 30;
            this.Source = uncheckedImage;
            this.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(CheckClicked)
            });
        }

        /// <summary>
        /// Sets Checked without raising CheckedChanged.
        /// </summary>
        protected void SetCheckedNoEvent(bool value)
        {
            noEvent = true;
            try
            {
                this.Checked = value;
            }
            finally
            {
                // The finally clears the flag even if setting the value throws, so later changes
                // raise the event again.
                noEvent = false;
            }
        }

        private void CheckClicked()
        {
            // A disabled button ignores taps, but code and bindings can still change Checked.
            if (this.IsEnabled)
            {
                this.Checked = !this.Checked;
            }
        }

        private static void OnIsCheckedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var button = (CheckboxButton)bindable;
            button.Source = (bool)newValue ? button.checkedImage : button.uncheckedImage;
            if (!button.noEvent)
            {
                button.CheckedChanged?.Invoke(button, (bool)newValue);
            }
        }
    }
}
