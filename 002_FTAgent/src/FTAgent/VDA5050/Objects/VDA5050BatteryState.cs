/*
 * Battery status: charge, voltage, health, a charging flag and an integer reach value.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class batteryState
 {
  //In percentage
  public double batteryCharge;
  public double batteryVoltage;
  public double batteryHealth;
  public bool charging;
  public int reach;
 }
}
