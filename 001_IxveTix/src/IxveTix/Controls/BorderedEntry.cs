/*
 * MyEntry variant that adds a BorderedEffect to its Effects when constructed.
 */
namespace IxveTix.Controls;

public class BorderedEntry : MyEntry
{
    public BorderedEntry()
    {
        Effects.Add(new BorderedEffect());
    }
}
