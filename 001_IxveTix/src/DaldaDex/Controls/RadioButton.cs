using Microsoft.Maui.Controls;

namespace DaldaDex.Controls
{
    /// <summary>
    /// A tap toggles it like a CheckboxButton; the page clears the other radios of its group in
    /// CheckedChanged, through CheckedNoEvent.
    /// </summary>
    public class RadioButton : CheckboxButton
    {
        public RadioButton() : base("checked_radio.png", "unchecked_radio.png")
        {
        }

        /// <summary>
        /// Sets the state without raising CheckedChanged.
        /// </summary>
        public bool CheckedNoEvent
        {
            get => this.Checked;
            set => SetCheckedNoEvent(value);
        }
    }
}
