/*
 * WebView that attaches a ScalableEffect when it is constructed.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls;

namespace IxveTix.Controls
{
    public class ZoomableImage : WebView
    {
        public ZoomableImage(Page page)
        {
            Effects.Add(new ScalableEffect());
        }
    }
}
