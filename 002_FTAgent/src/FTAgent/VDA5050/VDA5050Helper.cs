/*
 * Helper class in the protocol namespace; it has no members.
 */
namespace CommonUsage.Protocols.VDA5050
{
    public class VDA5050Helper
    {

    }
}
