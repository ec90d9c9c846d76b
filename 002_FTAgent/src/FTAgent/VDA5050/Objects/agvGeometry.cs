/*
 * Agent geometry made of three lists, each initialized empty: wheel definitions, 2D envelopes and
 * 3D envelopes. The nested classes define the shape of each list entry.
 */
using System.Collections.Generic;

namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class agvGeometry
 {
  public List<wheelDefinition> wheelDefinitions { get; set; } = new();
  public List<envelope2D> envelopes2D { get; set; } = new();
  public List<envelope3D> envelopes3D { get; set; } = new();

  /// <summary>
  /// One wheel: a type enum, drive and steer flags, a mounting pose, size values and a constraints
  /// string. centerDisplacement defaults to 0 when not set.
  /// </summary>
  public class wheelDefinition
  {
   public enum WheelType {DRIVE, CASTER, FIXED, MECANUM}

   public WheelType type { get; set; }
   public bool isActiveDriven { get; set; }
   public bool isActiveSteered { get; set; }
   public double positionX { get; set; }
   public double positionY { get; set; }
   public double positionTheta { get; set; }
   public double diameter { get; set; }
   public double width { get; set; }
   public string constraints { get; set; }
   public double centerDisplacement { get; set; } = 0;
  }

  /// <summary>
  /// Named outline described by an ordered list of polygon points that starts empty.
  /// </summary>
  public class envelope2D
  {
   public string set { get; set; }
   public string description { get; set; }
   public List<polygonPoint> polygonPoints { get; set; } = new();

   public class polygonPoint
   {
    public double x { get; set; }
    public double y { get; set; }
   }
  }

  /// <summary>
  /// 3D envelope whose data is typed as object. Newtonsoft.Json therefore fills it with whatever
  /// JSON value appears, without a fixed shape.
  /// </summary>
  public class envelope3D
  {
   public string set { get; set; }
   public string format { get; set; }
   public object data { get; set; }
   public string url { get; set; }
   public string description { get; set; }
  }
 }
}
