/*
 * Node coordinates x and y with heading theta, as doubles.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class nodePosition
 {
  public double x;
  public double y;
  public double theta;
 }
}
