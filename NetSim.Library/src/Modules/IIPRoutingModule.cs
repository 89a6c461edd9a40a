/*
 * Lets other modules reach a routing module's table.
 */
using NetSim.Core;

namespace NetSim.Library.Modules
{
	public interface IIPRoutingModule
	{
        RoutingTable RoutingTable { get; }
    }
}
