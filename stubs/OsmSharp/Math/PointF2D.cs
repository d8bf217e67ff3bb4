// Stand-in for the old OsmSharp map library: only the members the app calls.
namespace OsmSharp.Math.Primitives
{
    /// <summary>
    /// A 2D point: [0] is x (longitude for a geographic point), [1] is y (latitude).
    /// </summary>
    public class PointF2D
    {
        private readonly double[] values;

        public PointF2D(double x, double y)
        {
            values = new[] { x, y };
        }

        public double this[int index]
        {
            get { return values[index]; }
        }
    }
}
