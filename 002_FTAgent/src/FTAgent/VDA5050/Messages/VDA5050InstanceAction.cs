/*
 * Shape of an incoming instant-action message. Both transports deserialize JSON into it and pass
 * it to the caller's callback. The MQTT listener also loops over actions when logging.
 */
using System.Collections.Generic;
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050.Messages
{
 public class instanceAction
 {
  public uint headerId { get; set; }
  public string timestamp { get; set; }
  public string version { get; set; }
  public string manufacturer { get; set; }
  public string serialNumber { get; set; }
  public List<actionState> actions { get; set; }
 }
}
