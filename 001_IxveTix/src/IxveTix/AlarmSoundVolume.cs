/*
 * Two-state setting telling whether the alarm sound is on or off.
 */
namespace IxveTix
{
    public enum AlarmSoundVolume
    {
        On,
        Off,
    }
}
