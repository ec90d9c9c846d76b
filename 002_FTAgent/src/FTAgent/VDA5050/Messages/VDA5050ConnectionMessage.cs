/*
 * Carries a connection-state report. Both transports below fill one and serialize it to JSON, as a
 * status message or as the MQTT last-will payload.
 */
using System;

namespace CommonUsage.Protocols.VDA5050.Messages
{
 public class connectionMessage
 {
  public int headerId;
  public DateTime timestamp;
  public string version = "";
  public string manufacturer = "";
  public string serialNumber = "";
  public string connectionState = "";
 }
}
