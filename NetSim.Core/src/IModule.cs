using System.Runtime.CompilerServices;

namespace NetSim.Core
{
	/// <summary>
	/// A packet-processing unit attached to a node; Node is set before Configure runs.
	/// </summary>
	public interface IModule : IStructureObject
	{
        string Name { get; set; }
        
        object ID { get; set; }
        
        Node Node { get; set; }

		/// <summary>
        /// Configures module. 
        /// </summary>
        void Configure(string configPath);

		/// <summary>
        /// This method is used by Node to notify this module that the packetInfo traveled through the network...
        /// </summary>
		void ReceivePacket(ref PacketInfo pInfo);
        
		/// <summary>
		/// This method is used by Node to notify this module that the packetInfo is about to be send to the network
        /// It can be used to modify the packet (forwarding module)
        /// </summary>
        void SendPacket(ref PacketInfo pInfo);
        
        event Module.NewPacketDelegate SendNewPacketEvent;

        event Module.NewPacketDelegate ReceiveNewPacketEvent;
	}
}
