using Microsoft.Maui.Controls;

namespace IxveTix
{
    // Looks that a platform draws through its own effect; where none is registered the element
    // keeps its plain look.

    /// <summary>
    /// Thin border around an entry, editor or layout.
    /// </summary>
    public class BorderedEffect : RoutingEffect
    {
    }

    /// <summary>
    /// White background with rounded corners.
    /// </summary>
    public class BgWhiteRoundEffect : RoutingEffect
    {
    }

    /// <summary>
    /// Grey background with rounded corners.
    /// </summary>
    public class BgGreyRoundEffect : RoutingEffect
    {
    }

    /// <summary>
    /// Transparent background with rounded corners.
    /// </summary>
    public class BgTransparentRoundEffect : RoutingEffect
    {
    }

    /// <summary>
    /// Pinch zoom of a web view's content.
    /// </summary>
    public class ScalableEffect : RoutingEffect
    {
    }
}
