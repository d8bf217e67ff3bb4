// Stand-in for the old OsmSharp map library: only the members the app calls.
namespace OsmSharp.UI.Map.Styles
{
    /// <summary>
    /// Style details beyond colour and width: scale, labels, symbols and dashes.
    /// </summary>
    public class ExtraStyleData
    {
        public float Scale { get; set; } = 1;
        public string TextLabel { get; set; }
        public string LineSymbol { get; set; }
        public DashStyle DashStyle { get; set; }
        public string PointIconName { get; set; }
        public string PointSymbol { get; set; }

        public ExtraStyleData Clone()
        {
            var copy = (ExtraStyleData)MemberwiseClone();
            if (DashStyle != null)
                copy.DashStyle = new DashStyle { StrokeLength = DashStyle.StrokeLength, SpaceLength = DashStyle.SpaceLength };
            return copy;
        }
    }

    /// <summary>
    /// A dash pattern: drawn length, then gap length.
    /// </summary>
    public class DashStyle
    {
        public int StrokeLength { get; set; }
        public int SpaceLength { get; set; }
    }
}
