/*
 * Holds a point as two public, mutable double coordinates, X and Y, which stay zero unless set.
 */
namespace IxveTix.Helpers
{
    public class myPoint
    {
        public double X;
        public double Y;

        public myPoint()
        {            
        }

        public myPoint(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
