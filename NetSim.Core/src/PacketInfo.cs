using System;

namespace NetSim.Core
{
	#region Public classes

	/// <summary>
	/// Container for a packet. Used when passing the packet to all modules/adapters.
	/// </summary>
	/// <seealso cref="NetSim.Core.Packet"/>
	public class PacketInfo: ICloneable
	{
		/// <summary>
		/// The packet being carried. The fields below are routing data filled in along the module
		/// chain.
		/// </summary>
		public Packet Packet;


		// The following vairables are filled by various modules - link module,
		// ARP, IP, etc.. They contain packet routing information.
		/// <summary>
		/// This packet in raw bytes array form.
		/// </summary>
		public Packet RawPacket;
		/// <summary>
		/// Address of the current machine.
		/// </summary>
		public NetworkAddress ThisMachine;
		/// <summary>
		/// Address of the target machine.
		/// </summary>
		public NetworkAddress RemoteAddress;
		/// <summary>
		/// Destination of the next hop.
		/// </summary>
		public NetworkAddress NextHopDestination;
		/// <summary>
		/// Socket which sent this packet.
		/// </summary>
		public NetSimSocket Socket;
		/// <summary>
		/// The IAdapter to use when sending the packet.
		/// </summary>
		public IAdapter UseAdapter;
		public IAdapter ExcludeAdapter;

		/// <summary>
		/// Initializes new instance of PacketInfo class.
		/// </summary>
		/// <param name="packet"></param>
		public PacketInfo(Packet packet):this(packet,null){}

		/// <summary>
		/// Initializes new instance of PacketInfo class.
		/// </summary>
		/// <param name="packet"></param>
		/// <param name="useAdapter"></param>
		public PacketInfo(Packet packet, IAdapter useAdapter)
		{
			this.Packet = packet;
			UseAdapter = useAdapter;
		}

		/// <summary>
		/// Create a copy (clone) of this instance.
		/// </summary>
		/// <returns>Returns a copy (object of same type and same field values) 
		/// of this instance.</returns>
		public object Clone()
		{
			// This is a shallow copy. The packet, the addresses, the adapters and the socket are
			// shared with the original, so only the fields themselves can be changed
			// independently.
			PacketInfo p = new PacketInfo(Packet);
			p.RawPacket = RawPacket;
			p.ThisMachine = ThisMachine;
			p.RemoteAddress = RemoteAddress;
			p.NextHopDestination = NextHopDestination;
			p.UseAdapter = UseAdapter;
			p.ExcludeAdapter = ExcludeAdapter;
			p.Socket = Socket;
			return p;
		}
		
	}
	#endregion
}
