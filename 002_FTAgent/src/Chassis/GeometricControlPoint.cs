using System.Numerics;

namespace CommonUsage.Chassis
{
    public class GeometricControlPoint
    {
        public Vector2 Position { get; set; }   // mm, chassis frame
        public float Theta;                     // deg, heading the controller asks of this point

        public GeometricControlPoint(Vector2 position)
        {
            Position = position;
        }
    }
}
