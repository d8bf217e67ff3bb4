// Stand-in for the old OsmSharp map library: only the members the app calls.
namespace OsmSharp.Units
{
    /// <summary>
    /// A measured value in its unit.
    /// </summary>
    public abstract class Unit
    {
        protected Unit(double value)
        {
            Value = value;
        }

        public double Value { get; }
    }

    /// <summary>
    /// A distance in metres.
    /// </summary>
    public class Meter : Unit
    {
        internal Meter(double value) : base(value)
        {
        }

        public static Meter operator +(Meter a, Meter b)
        {
            return new Meter(a.Value + b.Value);
        }
    }
}
