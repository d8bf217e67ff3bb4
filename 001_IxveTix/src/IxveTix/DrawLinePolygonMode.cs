/*
 * Selects the kind of geometry being drawn: line, polygon or point.
 */
namespace IxveTix
{
    public enum DrawLinePolygonMode
    {
        Line,
        Polygon,
        Point,
    }
}
