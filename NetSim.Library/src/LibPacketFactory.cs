/*
 * Turns raw bytes into packet objects for the simulator. Supports advertises which group and
 * identification pairs this factory handles, and CreatePacket picks the matching packet class by
 * group first and by identification second. The same number can name different packets in
 * different groups, so each pair listed in Supports needs a matching case in the switches below.
 */
using NetSim.Core;
using PacketGroup = NetSim.Core.Packet.PacketGroup;

namespace NetSim.Library
{
	/// <summary>
	/// This factory supports the following packets:
	/// #, Protocol
	/// 1, Icmp
	/// 6, Tcp
	/// 17, Udp
	/// </summary>
	public class LibPacketFactory : PacketFactory
	{
		#region PacketFactory Members

		public override NetSim.Core.PacketFactory.SupportedPacket[] Supports
		{
			get
			{
				// A fresh array is built on each read, so a caller that alters the returned list
				// does not change what other callers see.
				return new NetSim.Core.PacketFactory.SupportedPacket[]
				{
					new NetSim.Core.PacketFactory.SupportedPacket(PacketGroup.NetworkLayer, (int)Packet.NetworkLayerPacketType.IP),
					new NetSim.Core.PacketFactory.SupportedPacket(PacketGroup.TransportLayer, (int)System.Net.Sockets.ProtocolType.Tcp),
					new NetSim.Core.PacketFactory.SupportedPacket(PacketGroup.TransportLayer, (int)System.Net.Sockets.ProtocolType.Udp),
					new NetSim.Core.PacketFactory.SupportedPacket(PacketGroup.NetworkLayer, (int)Packet.NetworkLayerPacketType.ARP),
					new NetSim.Core.PacketFactory.SupportedPacket(PacketGroup.NetworkLayer, IPv6Packet.EtherType),
					new NetSim.Core.PacketFactory.SupportedPacket(PacketGroup.TransportLayer, (int)System.Net.Sockets.ProtocolType.Icmp),
				};
			}
		}

		/// <summary>
		/// The byte array, offset and length go unchanged to the chosen packet class's
		/// CreatePacket.
		/// </summary>
		public override Packet CreatePacket(Packet.PacketGroup group, int identification, byte[] data, int offset, int len)
		{
			switch (group)
			{
				case PacketGroup.NetworkLayer:
					switch (identification)
					{
						// Network-layer identifications are EtherType values: 0x0800 is IPv4,
						// 0x86DD IPv6 (IPPacket tells them by the version) and 0x0806 is ARP.
						case (int)Packet.NetworkLayerPacketType.IP:
						case IPv6Packet.EtherType:
							return IPPacket.CreatePacket(data, offset, len);
						case (int)Packet.NetworkLayerPacketType.ARP: 
							return ArpPacket.CreatePacket(data, offset, len);
					}
					// An identification with no case here falls out to the exception at the end
					// rather than returning null.
					break;

				// Transport identifications are IP protocol numbers: 6 selects TcpPacket and 17
				// selects UdpPacket.
				case PacketGroup.TransportLayer:
					switch (identification)
					{
						case (int)System.Net.Sockets.ProtocolType.Icmp: 
							return IcmpPacket.CreatePacket(data, offset, len);
						case (int)System.Net.Sockets.ProtocolType.Tcp:    
							return TcpPacket.CreatePacket(data, offset, len);
                        case (int)System.Net.Sockets.ProtocolType.Udp:    
							return UdpPacket.CreatePacket(data, offset, len);
					}
					break;
			}
			// this equal to saying that the number is not supported
			throw new PacketCreationException(
				string.Format("Packet '{0}, {1}' is not supported by LibPacketFactory", group, identification));
		}

		#endregion
	}
}
