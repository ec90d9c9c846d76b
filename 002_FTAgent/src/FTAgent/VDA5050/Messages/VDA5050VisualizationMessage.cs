/*
 * Message that carries only an agvPosition object, which is null until assigned.
 */
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050.Messages
{
 public class visualizationMessage
 {
  public agvPosition agvPosition;
 }
}
