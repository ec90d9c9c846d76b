/*
 * Describes one action by id, type, description and blocking type, all held as strings.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class action
 {
  public string actionId { get; set; }
  public string actionType { get; set; }
  public string actionDescription { get; set; }
  public string blockingType { get; set; }
 }
}
