/*
 * Safety status: an emergency-stop kind and a field-violation flag. A new instance reports
 * AUTOACK, the enum's zero value, and eStop serializes as a number.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class safetyState
 {
  public enum eStopEnum
  {
   AUTOACK,
   MANUAL,
   REMOTE,
   NONE
  }

  public eStopEnum eStop { get; set; }
  public bool fieldViolation { get; set; }
 }
}
