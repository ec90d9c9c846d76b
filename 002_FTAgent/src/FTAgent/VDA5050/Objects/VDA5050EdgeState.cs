/*
 * Edge status entry with id, description and trajectory, plus the inherited sequence fields.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class edgeState : sequenceItem
 {
  public string edgeId;
  public string edgeDescription;
  public trajectory trajectory;
 }
}
