/*
 * Factsheet payload: header fields plus nested type, physical-parameter, protocol-limit,
 * protocol-feature and geometry objects. MQTTCommunication.PublishFactSheet serializes it whole to
 * JSON. The nested references stay null unless a caller sets them.
 */
using System;
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050.Messages
{
 public class factsheetMessage
 {
  public int headerId;

  public DateTime timestamp;
  public string version = "";
  public string manufacturer = "";
  public string serialNumber = "";
  public typeSpecification typeSpecification;
  public physicalParameters physicalParameters;
  public protocolLimits protocolLimits;
  public protocolFeatures protocolFeatures;
  public agvGeometry agvGeometry;
 }
}
