/*
 * Progress record for one action. It copies id, type and description from an action and adds a
 * status. StringEnumConverter makes Newtonsoft.Json write that status as its name, for example
 * "RUNNING", instead of the number 2.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class actionState
 {
  public enum ActionStateEnum {WAITING, INITIALIZING, RUNNING, PAUSED, FINISHED, FAILED}
        
  /// <summary>
  /// Copies the three identifying strings from the given action; resultDescription is left null.
  /// </summary>
  public actionState(action action, ActionStateEnum state)
  {
   actionId = action.actionId;
   actionDescription = action.actionDescription;
   actionType = action.actionType;
   actionStatus = state;
  }

  /// <summary>
  /// Gives JSON deserialization a constructor that needs no arguments; every property then starts
  /// at its default.
  /// </summary>
  public actionState()
  {
  }

  public string actionId { get; set; }
  public string actionType { get; set; }
  public string actionDescription { get; set; }
  [JsonConverter(typeof(StringEnumConverter))] public ActionStateEnum actionStatus { get; set; }
  public string resultDescription { get; set; }
 }
}
