/*
 * Incoming order payload, deserialized from JSON by both transports' order listeners. The node and
 * edge arrays have no default and stay null when the JSON omits them.
 */
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050.Messages
{
 public class orderMessage
 {
  public uint headerId;

  public string orderId { get; set; }
  public uint orderUpdateId { get; set; }
  public string timestamp = "";
  public string version = "";
  public string manufacturer = "";
  public string serialNumber = "";

  public node[] nodes { get; set; }
  public edge[] edges { get; set; }
 }
}
