/*
 * Path node with id, description, position and an action array that defaults to empty.
 */
using System;

namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class node : sequenceItem
 {
  public string nodeId;
  public string nodeDescription;
  public nodePosition nodePosition;
  public action[] actions = Array.Empty<action>();
 }
}
