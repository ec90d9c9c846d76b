/*
 * Base for node, edge, nodeState and edgeState: a sequence number and a released flag.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
	public class sequenceItem
	{
		public uint sequenceId;
		public bool released;
	}
}
