/*
 * Error entry with type, description, hint and level held as strings. Its reference list starts
 * empty, so callers can add to it without a null check.
 */
using System.Collections.Generic;

namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class errorState
 {
  public string errorType { get; set; }
  public string errorDescription { get; set; }
  public string errorHint { get; set; }
  public string errorLevel { get; set; }
  public List<errorReference> errorReferences { get; set; } = new();
 }
}
