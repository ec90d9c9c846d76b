/*
 * Agent pose: x, y and heading theta, with map identifiers defaulting to empty strings, plus
 * localization score and deviation range.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class agvPosition
 {
  public bool positionInitialized;
  public double x;
  public double y;
  public double theta;
  public string mapId = "";
  public string mapDescription = "";
  public double localizationScore;
  public double deviationRange;
 }
}
