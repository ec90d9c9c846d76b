/*
 * Informational entry whose level enum has only DEBUG and INFO. It has no converter attribute, so
 * the level serializes as its number, 0 or 1, unlike actionStatus. The references list starts
 * empty.
 */
using System.Collections.Generic;

namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class info
 {
  public enum infoLevelEnum
  {
   DEBUG,
   INFO,
  }

  public string infoType { get; set; }
  public string infoDescription { get; set; }
  public infoLevelEnum infoLevel { get; set; }
  public List<infoReference> infoReferences { get; set; } = new();

  public class infoReference
  {
   public string ReferenceKey { get; set; }
   public string ReferenceValue { get; set; }
  }
 }
}
