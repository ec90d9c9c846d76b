/*
 * Length, width and height of a load, as doubles.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class loadDimensions
 {
  public double Length { get; set; }
  public double Width { get; set; }
  public double Height { get; set; }
 }
}
