/*
 * Weighted 2D control point stored as floats; the constructor sets all three values.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class controlPoint
 {
  public float x, y, weight;

  public controlPoint(float x, float y, float weight)
  {
   this.x = x;
   this.y = y;
   this.weight = weight;
  }
 }
}
