/*
 * Node status entry: id, description, position and the inherited sequence fields.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class nodeState : sequenceItem
 {
  public string nodeId;
  public string nodeDescription;
  public nodePosition nodePosition;
 }
}
