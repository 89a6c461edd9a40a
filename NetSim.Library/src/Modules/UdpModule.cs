namespace NetSim.Library.Modules
{
	using System.Net.Sockets;
	using NetSim.Core;
	using NetSim.Library;

	/// <summary>
	/// UDP protocol module.
	/// </summary>
	public class UdpModule: Module
	{
		#region Constructors
		/// <summary>
		/// Construct the module.
		/// </summary>
		public UdpModule()
		{
		}
		#endregion

		#region Protocol module body
		/// <summary>
		/// Pass the packet to the parent (packet is not removed from PacketInfo as a protocol module).
		/// </summary>
		/// <param name="pInfo">Information about the packet.</param>
		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			UdpPacket udpPkt = pInfo.Packet as UdpPacket;
			// UDP packets with no payload are consumed here; a payload that is not a
			// SocketDataPacket leaves pInfo unchanged.
			if (udpPkt != null)
				if (udpPkt.HigherLayerPacket == null)
					pInfo = null;
				else
				{
					SocketDataPacket sdp = udpPkt.HigherLayerPacket as SocketDataPacket;
					if (sdp == null)
						return;

					// Set ports of source and destination
					sdp.LocalPort = udpPkt.DestinationPort;
					sdp.RemotePort = udpPkt.SourcePort;
					pInfo.Packet = sdp;
				}
		}

		/// <summary>
		/// Prepare packet for sending - replace the packet with this module.
		/// </summary>
		/// <param name="pInfo">Packet to send. If the packet was sent, this is set to null. If an error occured, the error code is returned.</param>
		public override void SendPacket(ref PacketInfo pInfo)
		{
			SocketDataPacket sdp = pInfo.Packet as SocketDataPacket;
			// Packets of other protocols pass through untouched for other modules.
			if (sdp == null || sdp.Protocol != ProtocolType.Udp)
				return;

			// Create new packet encapsulating the PacketInfo
			UdpPacket pkt = new UdpPacket(sdp.LocalPort, sdp.RemotePort);
			pkt.HigherLayerPacket = sdp;

			// Modify packet
			pInfo.Packet = pkt;
		}
		#endregion
	}
}
