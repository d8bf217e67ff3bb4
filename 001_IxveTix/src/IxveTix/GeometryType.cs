namespace IxveTix
{
    /// <summary>
    /// Geometry of a feature, as stored in Feature.GeoType.
    /// </summary>
    public enum GeometryType
    {
        Point = 1,
        Line = 2,
        Polygon = 3,
    }
}
