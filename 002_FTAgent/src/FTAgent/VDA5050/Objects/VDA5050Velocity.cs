/*
 * Velocity with linear components vx and vy and angular rate omega.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class velocity
 {
  public double vx;
  public double vy;
  public double omega;
 }
}
