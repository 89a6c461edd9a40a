/*
 * A suspendable network element that also exposes a read-only name.
 */
namespace NetSim.Core
{
	public interface IStructureObject : ISuspendable
	{
		string Name { get; }
	}
}
