using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;

using System.Xml;
using NetSim.Core;
using NetSim.Library;

namespace NetSim.Ethernet
{
	/// <summary>
	/// EthernetAdapter implements basic Ethernet adapter.
	/// </summary>
	public class EthernetAdapter : Adapter, IArpCacheOwner
	{
		public const int DefaultMTU = 1500;

		protected EthernetLink ethLink;

		EthMacAddress macAddress;

		ArrayList pendingPackets;
		ArpCache arpCache;

		bool promiscuousMode = false;
		int maxTransferUnit = DefaultMTU;

		/// <summary>
		/// Initializes a new instance of an EthernetAdapter class
		/// </summary>
		public EthernetAdapter()
		{
			pendingPackets = ArrayList.Synchronized(new ArrayList());
			waitingPackets = Queue.Synchronized(new Queue());
			// 0x0001 is the hardware type passed to every cache lookup in this adapter; both must
			// stay equal or lookups return null.
			arpCache = new ArpCache(this, 0x0001);
		}

		/// <summary>
		/// Link associated to this adapter
		/// </summary>
		public override Link Link {
			get {
				return base.Link;
			}
			set {
				if (value is EthernetLink)		ethLink = (EthernetLink) value;
				else 							ethLink = null;
				base.Link = value;
			}
		}
		/// <summary>
		/// Link level address of an adapter, i.e. MAC address of Ethernet adapter
		/// </summary>
		public override NetworkAddress HardwareAddress {
			get {
				return macAddress;
			}
		}
		/// <summary>
		/// Max Transfer Unit of the adapter
		/// </summary>
		public override int MTU {
			get {
				return maxTransferUnit;
			}
		}
		protected ArpCache ArpCache {
			get {
				return arpCache;
			}
		}

		/// <summary>
		/// Initializes the adapter by extracting an information from an XML DOM document
		/// Supports MacAdress, Promiscuous
		/// </summary>
		/// <param name="document">XML document to parse data from</param>
		public override void XmlConfigure(XmlDocument document)
		{
			base.XmlConfigure(document);

			for (XmlNode node = document.DocumentElement.FirstChild;
				 node != null; node = node.NextSibling) {
				if (node.Name == "MacAddress") {
					if (macAddress != null)
						throw new InitializationException("MacAdress specified twice");
					macAddress = EthMacAddress.Parse(node.InnerText);
				} else if (node.Name == "Promiscuous") {
					try {
						promiscuousMode = Boolean.Parse(node.InnerText);
					}
					catch (FormatException e) {
						throw new InitializationException("Invalid value for 'Promiscuous'", e);
					}
				}
			}

			if (macAddress == null)
				throw new InitializationException("MacAddress not specified");
		}

		public override void SendPacket(PacketInfo pi)
		{
			if (!Enabled)	 // the adapter is disabled
				return;

			// by default, refer to a LinkLayer packet in PacketInfo
			Packet p = pi.RawPacket;
			if (p == null) {
				// no LinkLayer packet specified => we have to create a new one
				EthMacAddress destAddress;
				
				// A packet with no next hop is broadcast without resolution.
				if (pi.NextHopDestination == null)
					destAddress = EthMacAddress.Broadcast;
				else 
					destAddress = ArpCache.GetHwAddress(pi.NextHopDestination, 0x0001) as EthMacAddress;

				// Unresolved packets are parked until ArpMappingAdded resends them; the request is
				// suppressed if one is already outstanding.
				if (destAddress == null) {
					pendingPackets.Add(pi);
					ArpCache.RequestMappingToHw(pi.NextHopDestination);
					return;
				}
				ushort frameType;
				try {
					// Frame types above 65535 cannot fit the 16-bit field, so such packets are
					// dropped with a notice.
					frameType = checked((ushort)pi.Packet.Type);
				} catch (OverflowException e) {
					Simulator.GetInstance().Events.Notice(String.Format("The packet with frame type '{0}' cannot be inserted into the Ethernet frame", pi.Packet.Type), e);
					return;
				}

				p = EthFrame.CreatePacket(macAddress, destAddress, frameType, pi.Packet);
			}

			// Another frame is already in flight; this one waits in the queue until the earlier
			// send completes or finally fails. The lock keeps two senders from both seeing the
			// other's frame and leaving both queued.
			lock(waitingPackets.SyncRoot) {
				RememberSentPacket(p);
				waitingPackets.Enqueue(p);

				if (sentPackets.Count > 1)
					return;
			}

			SendWaitingPacket();
		}

		Queue waitingPackets;

		private void SendWaitingPacket()
		{
			Packet	p = null;

			lock(waitingPackets.SyncRoot) {
				if (waitingPackets.Count > 0)
					p = (Packet) waitingPackets.Dequeue();
			}

			if (p == null)
				return;

			EthernetLink ethLink = Link as EthernetLink;
			if (ethLink == null)
				Link.SendPacket(this, p);
			else {
				// A busy link defers the send until the time it becomes free instead of failing it
				// at once.
				long start = ethLink.LinkAvailableAt;
				if (start <= Simulator.Timer.Now)
					Link.SendPacket(this, p);
				else
					ManagedThreadPool.QueueUserWorkItemAt(new WaitCallback(SendPacketCallback), p, start);
			}
		}


		private void SendPacketCallback(object packetObj)
		{
			Packet p = (Packet)packetObj;
			Link.SendPacket(this, p);
		}

		public override void PacketSendingFailed(Packet p, bool retry)
		{
			object oSendCount = sentPackets[p];
			Debug.Assert(oSendCount != null);
			int sendCount = (int) oSendCount;

			Debug.Assert(sendCount > 0);

			// After 16 attempts the frame is given up and the next queued frame goes out.
			if (!retry || ethLink == null || sendCount >= 16) {
				CheckPacketComingBack(p);
				SendWaitingPacket();
			} else {
				// Binary exponential backoff capped at 2^10 slots, e.g. third attempt waits 0 to 8
				// slots; the upper bound of Next is exclusive so 8 is included.
				int backoffExponent = Math.Min(10, sendCount);
				int offset = Simulator.Random.Next(0, (1 << backoffExponent) + 1);

				ManagedThreadPool.QueueUserWorkItem(new WaitCallback(SendPacketCallback), p,
					offset * ethLink.CollisionSlot);
			}
		}

		public override void ReceivePacket(Packet p)
		{
			EthFrame frame = p as EthFrame;
			if (frame == null)
				return;		// this is not an Ethernet frame

			// Seeing our own frame on the link means the send finished, which frees the queue for
			// the next frame.
			if (CheckPacketComingBack(p))
				SendWaitingPacket();
			else {
				if (!Enabled) // the adapter is disabled
					return;

				if (!promiscuousMode &&		// check whether we are not in promiscuous mode
					!frame.Destination.Equals(EthMacAddress.Broadcast)  &&  // check whether the dest is broadcast
				    !HardwareAddress.Equals(frame.Destination))  // destination HW address does not match ours
					return;

				// ARP is handled here first so the cache updates, but the packet is still passed
				// up to the node.
				if (p.HigherLayerPacket is ArpPacket)
					ArpCache.ProcessPacket(p.HigherLayerPacket as ArpPacket);

				PacketInfo pInfo = new PacketInfo(p.HigherLayerPacket, this);
				pInfo.RawPacket = p;
				// One frame at a time, as off a wire: frames taken up side by side reach TCP and the
				// socket in another order than they came (the end of data before the data).
				lock(this)
					node.ReceivePacket(pInfo);
			}
		}


		/// <summary>
		/// Checks whether the specified address is an address of one of adapter's protocols (network addresses)
		/// with the given packet group and packet type. Well-known usage is for ARP processing.
		/// </summary>
		/// <param name="addr"></param>
		/// <returns></returns>
		public bool IsLocalAddress(byte[] addr, Packet.PacketGroup packetGroup, int packetType, out NetworkAddress locAddr)
		{
			locAddr = null;

			foreach(ProtocolSettings ps in protocolSettings) {
				if (ps.Address.PacketGroup != packetGroup  || packetType != ps.Address.PacketType)
					continue;
				if (ByteArrayList.IsEqual(ps.Address.GetAddressBytes(), addr)) {
					locAddr = ps.Address;
					return true;
				}

			}
				
			return false;
		}

		public NetworkAddress GetLocalAddress(Packet.PacketGroup group, int type)
		{
			foreach(ProtocolSettings ps in protocolSettings) {
				if (ps.Address.PacketGroup != group  || type != ps.Address.PacketType)
					continue;

				return ps.Address;
			}

			return null;
		}

		public void ArpMappingAdded(NetworkAddress protocolAddr, NetworkAddress hwAddress)
		{
			lock(pendingPackets.SyncRoot) {

				// The index only advances when nothing is removed, since RemoveAt shifts the later
				// items down.
				for (int i = 0; i < pendingPackets.Count;) {
					PacketInfo pInfo = (PacketInfo) pendingPackets[i];
					if (pInfo.NextHopDestination.Equals(protocolAddr)) {
						pendingPackets.RemoveAt(i);
						// Each packet resolves now via the cache, so it is not re-queued.
						SendPacket(pInfo);
					} else
						++i;
				}
			}
		}
	}
}
