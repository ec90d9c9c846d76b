/*
 * Load description with id, type, position string, weight, bounding box and dimensions.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class load
 {
  /// <summary>
  /// Creates both nested objects here, so callers can set coordinates and sizes right after
  /// construction without allocating them first.
  /// </summary>
  public load()
  {
   boundingBoxReference = new boundingBoxReference();
   loadDimensions = new loadDimensions();
  }

  public string loadId { get; set; }
  public string loadType { get; set; }
  public boundingBoxReference boundingBoxReference { get; set; }
  public loadDimensions loadDimensions { get; set; }
  public string loadPosition { get; set; }
  public double weight { get; set; }
 }
}
