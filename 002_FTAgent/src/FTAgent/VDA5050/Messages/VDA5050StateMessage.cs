/*
 * Agent state report. The arrays start as empty arrays and errors starts as an empty list, so a
 * fresh instance serializes them as [] rather than null. The nested position, velocity, battery
 * and safety objects have no default and stay null until set. The class mixes public fields with
 * one property, and Newtonsoft.Json serializes both kinds alike.
 */
using System;
using System.Collections.Generic;
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050.Messages
{
 public class stateMessage
 {
  public uint headerId;

  public string timestamp = "";
  public string version = "";
  public string manufacturer = "";
  public string serialNumber = "";
  public string orderId = "";
  public uint orderUpdateId = 0;
  public string lastNodeId;
  public uint lastNodeSequenceId;
  public nodeState[] nodeStates = Array.Empty<nodeState>();
  public edgeState[] edgeStates = Array.Empty<edgeState>();
  public agvPosition agvPosition;
  public velocity velocity;
  public load[] loads = Array.Empty<load>();
  public bool driving;
  public bool paused;
  public bool newBaseRequest; 
  public double distanceSinceLastNode;
  public actionState[] actionStates = Array.Empty<actionState>();
  public batteryState batteryState;
  public List<errorState> errors { get; set; } = new();
  public info[] information = Array.Empty<info>();
  public safetyState safetyState;
  public string operatingMode = "";
 }
}
