/*
 * Key-value string pair attached to an errorState through its errorReferences list.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class errorReference
 {
  public string referenceKey { get; set; }
  public string referenceValue { get; set; }
 }
}
