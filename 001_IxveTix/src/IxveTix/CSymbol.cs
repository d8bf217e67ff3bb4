/*
 * Holds one map style (stroke and fill colours, line width, icon bytes and scale, and extra style
 * data), starting at width 2, scale 1 and a fresh ExtraStyleData.
 */
using OsmSharp.UI.Map.Styles;

namespace IxveTix
{
    public class CSymbol
    {
        public CSymbol()
        {
            this.Width = 2;
            this.IconScale = 1;
            this.ExtraStyle = new ExtraStyleData();
        }

        public int Color { get; set; }
        public int FillColor { get; set; }
        public int Width { get; set; }
        public byte[] Icon { get; set; }
        public float IconScale { get; set; }
        public ExtraStyleData ExtraStyle { get; set; }

        /// <summary>
        /// The copy shares the Icon byte array, while ExtraStyle goes through its own Clone and
        /// stays null if it was null.
        /// </summary>
        public CSymbol Clone()
        {
            return new CSymbol
            {
                Color = Color,
                FillColor = FillColor,
                Width = Width,
                Icon = Icon,
                IconScale = IconScale,
                ExtraStyle = ExtraStyle?.Clone()
            };
        }
    }
}
