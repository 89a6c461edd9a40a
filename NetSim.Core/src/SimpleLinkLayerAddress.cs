using System;

namespace NetSim.Core
{
	/// <summary>
	/// A unique link layer address (like MAC) 
	/// </summary>
	public class SimpleLinkLayerAddress : SimpleNetworkAddress
	{
		// assign each layer a unique address number (zero == broadcast)
		private static uint counter = 1;
		private static object _lock = new Object();

		/// <summary>
		/// Get a new unique simple link layer address.
		/// </summary>
		public SimpleLinkLayerAddress()
		{
			// The lock keeps counter++ from handing the same number to two threads. Numbers start
			// at 1, so construction never produces the broadcast value 0.
			lock (_lock)
			{
				this.number = counter++;
			}
		}

		/// <summary>
		/// Creates NetSim.Core.Packet.PacketGroup based on the family specified in the .xml
		/// </summary>
		public override Packet.PacketGroup PacketGroup
		{
			get { return Packet.PacketGroup.LinkLayer; }
		}

		/// <summary>
		/// Creates NetSim.Core.Packet.PacketGroup based on the family specified in the .xml
		/// </summary>
		public override int PacketType
		{

			get { return 0; } // Simple
			
		}
	}
}
