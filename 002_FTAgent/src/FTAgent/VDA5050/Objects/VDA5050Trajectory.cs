/*
 * Curve description: degree, knot vector and weighted control points. Both arrays stay null until
 * set.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class trajectory
 {
  public float degree;
  public float[] knotVector;
  public controlPoint[] controlPoints;
 }
}
