/*
 * Class with no members; when set on a factsheet it serializes as an empty JSON object.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
 public class protocolLimits
 {
 }
}
