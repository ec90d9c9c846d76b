/*
 * Agent type data: maximum load mass, localization and navigation type lists, and kinematic and
 * class strings defaulting to empty.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class typeSpecification
 {
  public double maxLoadMass;
  public string[] localizationTypes;
  public string[] navigationTypes;
  public string agvKinemantic = "";
  public string agvClass = "";
 }
}
