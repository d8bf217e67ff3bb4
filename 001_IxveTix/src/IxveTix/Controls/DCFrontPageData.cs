/*
 * Data holder for two theme names, a string map, a metre shift, line ids and 3D geo coordinates;
 * only the coordinate list starts non-null.
 */
namespace IxveTix.Controls;

class DCFrontPageData
{
    public string FrontThemeName { get; set; }
    public string RegThemeName { get; set; }
    public Dictionary<string, string> Data {  get; set; }
    public double ShiftInMeters { get; set; }
    public List<string> LineIds { get; set; }
    public List<OsmSharp.Math.Geo.GeoCoordinate3d> GeoCoordinatesList { get; set; } = new List<OsmSharp.Math.Geo.GeoCoordinate3d>();
}
