/*
 * Entry with its own IsEnabled flag. The setter keeps exactly one state effect attached: a border
 * while enabled, a grey background while disabled. The focus handler gives focus back at once
 * while the flag is false.
 */
using IxveTix.Helpers;

namespace IxveTix.Controls;

public class MyEntry : Entry
{
    /// <summary>
    /// Starts true, yet no state effect is attached until the IsEnabled setter first runs.
    /// </summary>
    private bool _isEnabled = true;
    private Effect _stateEffect;

    public MyEntry()
    {
        this.FontFamily = UIConst.FontFamilyBold;

        this.BackgroundColor = Colors.Transparent;
        this.Focused += MyEntry_Focused;
    }

    /// <summary>
    /// Blocks input by dropping focus as soon as it arrives while the flag is false.
    /// </summary>
    private void MyEntry_Focused(object sender, FocusEventArgs e)
    {
        if (!_isEnabled)
        {
            this.Unfocus();
        }
    }

    public bool IsEnabled
    {
        get { return _isEnabled; }

        set
        {
            _isEnabled = value;

            // Only the effect of the previous state is removed; effects added by others stay.
            this.Effects.Remove(_stateEffect);
            if (_isEnabled)
            {
                this.Effects.Add(_stateEffect = new BorderedEffect());
            }
            else
            {
                this.Effects.Add(_stateEffect = new BgGreyRoundEffect());
            }
        }
    }
}
