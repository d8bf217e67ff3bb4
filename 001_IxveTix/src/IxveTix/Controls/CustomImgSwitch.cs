/*
 * An image that acts as a two-state toggle: a tap flips IsChecked, which swaps the shown picture,
 * then raises CheckedChanged with the new state. Setting IsChecked from code only swaps the
 * picture and raises no event.
 */
using System;
using Microsoft.Maui.Controls;

namespace IxveTix.Controls
{
    public class CustomImgSwitch : Image
    {
        private bool _isChecked;

        public event EventHandler<bool> CheckedChanged;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                if (_isChecked)
                {
                    this.Source = "switchcheck.png";
                }
                else
                {
                    this.Source = "switchuncheck.png";
                }
            }
        }

        public CustomImgSwitch()
        {
            this.HeightRequest = 30;
            // Runs the setter so an unchecked picture shows from the start.
            this.IsChecked = false;
            this.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(CheckClicked)
            });
        }

        private void CheckClicked()
        {
            this.IsChecked = !IsChecked;
            // Raised after the flip, so handlers receive the new state.
            this.CheckedChanged?.Invoke(this, this.IsChecked);
        }
    }
}
