/*
 * Plain data holder for an error report: a timestamp, plus serial number, code, description and
 * severity as strings.
 */
using System;

namespace CommonUsage.Protocols.VDA5050.Messages
{
 public class errorMessage
 {
  public DateTime timestamp;
  public string serialNumber = "";
  public string errorCode = "";
  public string description = "";
  public string severity = "";
 }
}
