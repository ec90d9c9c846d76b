/*
 * Path segment between two node ids; sequenceId and released come from sequenceItem. The action
 * array defaults to empty, while trajectory and trackTypeInfo stay null unless set.
 */
using System;

namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class edge : sequenceItem
 {
  public string edgeId;
  public string edgeDescription;
  public string startNodeId;
  public string endNodeId;
  public double maxSpeed;
  public double orientation;
  public trajectory trajectory;
  public action[] action = Array.Empty<action>();
  public float[] trackTypeInfo;
 }
}
