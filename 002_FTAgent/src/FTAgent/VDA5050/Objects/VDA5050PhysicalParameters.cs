namespace CommonUsage.Protocols.VDA5050.Objects
{
 /// <summary>
 /// These are plain fields with no defaults, so any value left unset serializes as 0. The units
 /// follow each field's note.
 /// </summary>
 public class physicalParameters
 {
  public double speedMin; // minimum continuous speed  reverse direction, in m/s
  public double speedMax; // maximum continuous speed, in m/s
  public double angularSpeedMin; // minimum continuous rotation speed, in rad/s
  public double angularSpeedMax; // maximum continuous rotation speed, in rad/s
  public double accelerationMax; // maximum acceleration with maximum load, in m/s2
  public double decelerationMax; // maximum deceleration with maximum load, in m/s2
  public double heightMin; // minimum height of the AGV, in m
  public double heightMax; // maximum height of the AGV, in m
  public double width; // width of the AGV, in m
  public double length; //length of the AGV, in m
 }
}
