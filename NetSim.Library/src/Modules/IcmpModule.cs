using NetSim.Core;

namespace NetSim.Library.Modules
{
	/// <summary>
	/// Module answering ICMP echo requests and generating ICMP error messages.
	/// </summary>
	public class IcmpModule : Module
	{
		public IcmpModule()
		{
		}


		/// <summary>
		/// Handles incomming packets
		/// </summary>
		/// <param name="pInfo">
		/// The packet information
		/// </param>
		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			// assert the packet is of correct type
			IcmpPacket icmpPacket = pInfo.Packet as IcmpPacket;
			if (icmpPacket == null)
				return;	// this shall not happen, we checked it before

			if (icmpPacket.MsgType == IcmpPacket.MessageType.EchoRequest)
			{
				// send back reply
				ProcessEchoRequest((IcmpEchoPacket)icmpPacket, pInfo.RemoteAddress, pInfo.ThisMachine);
				// The echo request is consumed. Clearing the ref argument returns no packet to the
				// caller, while other ICMP types are left in pInfo.
				pInfo = null;
			}
		}


		/// <summary>
		/// Process the ICMP echo request
		/// </summary>
		/// <param name="echoPacket">
		/// ICMP echo request packet
		/// </param>
		/// <param name="destination">
		/// Originator
		/// </param>
		/// <param name="thisMachine">
		/// Originator address
		/// </param>
		private void ProcessEchoRequest(IcmpEchoPacket echoPacket, NetworkAddress destination, NetworkAddress thisMachine)
		{
			System.Diagnostics.Debug.Assert(echoPacket.MsgType == IcmpPacket.MessageType.EchoRequest);
			IcmpEchoPacket replyPacket = IcmpEchoPacket.SwitchToEchoReply(echoPacket);

			PacketInfo pInfo = new PacketInfo(replyPacket);
			// The reply goes back to the originator, sent from the address the request was sent
			// to.
			pInfo.RemoteAddress = destination;
			pInfo.ThisMachine = thisMachine;

			Node.NewPacketToSend(ID, pInfo);
		}

		/// <summary>
		/// Handles outgoing packets
		/// </summary>
		/// <param name="pInfo">
		/// The packet information
		/// </param>
		public override void SendPacket(ref PacketInfo pInfo)
		{
			// Outgoing packets pass through unchanged.
			base.SendPacket (ref pInfo);
		}

		/// <summary>
		/// Generates & sends unreacheable destination message
		/// </summary>
		/// <param name="packet">
		/// Packet to which the unreacheable destination message should be generated - the message generated to it's source
		/// </param>
		/// <param name="code">
		/// Unreacheability code
		/// </param>
		public void UnreacheableDestination(IPv4Packet packet, IcmpUnreacheablePacket.Code code)
		{
			IcmpUnreacheablePacket msg = IcmpUnreacheablePacket.CreatePacket(packet, code);
			PacketInfo pInfo = new PacketInfo(msg);
			// The error goes to the source of the offending packet. ThisMachine is left unset,
			// unlike echo replies.
			pInfo.RemoteAddress = packet.SourceIP;
			Node.NewPacketToSend(ID, pInfo);
		}

		/// <summary>
		/// Generates & sends Time exceeded message
		/// </summary>
		/// <param name="packet">
		/// Packet with time exceeded
		/// </param>
		/// <param name="code">
		/// Time exceersion code
		/// </param>
		public void TimeExceeded(IPv4Packet packet, IcmpTimeExceededPacket.Code code)
		{
			IcmpTimeExceededPacket msg = IcmpTimeExceededPacket.CreatePacket(packet, code);
			PacketInfo pInfo = new PacketInfo(msg);
			pInfo.RemoteAddress = packet.SourceIP;
			// Like the unreachable message, it is addressed to the original sender, with
			// ThisMachine left unset.
			Node.NewPacketToSend(ID, pInfo);
		}

	}
}
