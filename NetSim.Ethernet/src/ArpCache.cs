using System;
using System.Diagnostics;
using NetSim.Core;
using System.Collections;
using NetSim.Library;

namespace NetSim.Ethernet
{
	/// <summary>
	/// Interface for classes owning ARP cache
	/// </summary>
	public interface IArpCacheOwner
	{
		void SendPacket(PacketInfo pi);
		void ArpMappingAdded(NetworkAddress protocolAddr, NetworkAddress hwAddress);

		bool IsLocalAddress(byte[] addr, Packet.PacketGroup packetGroup, int protocol, out NetworkAddress locAddr);
		NetworkAddress GetLocalAddress(Packet.PacketGroup group, int type);
		NetworkAddress HardwareAddress { get; }
	}

	/// <summary>
	/// Class implementing ARP (Address Resolution Protocol) mapping from network addresses to underlying addresses.
	/// Current implementation supports only hw addresses with byte array addresses.
	/// 
	/// This class is not thread safe and may requires synchronization
	/// </summary>
	public class ArpCache
	{
		IArpCacheOwner owner;
		Hashtable mapping;
		ushort hardwareType;

		/// <summary>
		/// Timer units are 100 ns ticks: 20,000,000 ticks is 2 seconds.
		/// </summary>
		long DefaultResponseWaitingTimeout = 20000000; // 2 seconds
		/// <summary>
		/// 3,000,000,000 ticks is 300 seconds.
		/// </summary>
		long EntryExpirationTime = 3000000000; // 5 minutes

		/// <summary>
		/// Initializes a new instance of the ArpCache class
		/// </summary>
		/// <param name="owner">Interface of a class onwning this cache. Will get callback for message sending etc.</param>
		public ArpCache(IArpCacheOwner owner, ushort hardwareType)
		{
			this.owner = owner;

			mapping = Hashtable.Synchronized(new Hashtable());
			this.hardwareType = hardwareType;
		}

		/// <summary>
		/// Adds a new mapping to the cache
		/// </summary>
		/// <param name="Protocol"></param>
		/// <param name="Hw"></param>
		protected void Add(NetworkAddress protocol, NetworkAddress hw)
		{
			// Overwrites any waiting placeholder, which is what turns a pending request into a
			// usable mapping.
			mapping[protocol] = new Entry(protocol, hw, Simulator.Timer.GetTimeAfterDelay(EntryExpirationTime), false);
			owner.ArpMappingAdded(protocol, hw);
		}

		/// <summary>
		/// Returns HW address of a node owned by having specified network address
		/// </summary>
		/// <param name="protocol">Network address searched for</param>
		/// <returns>HW address of the node or null if the address cannot be found in ArpCache</returns>
		public NetworkAddress GetHwAddress(NetworkAddress protocol, ushort hwType)
		{
			Debug.Assert(protocol != null);
			if (hwType != hardwareType)
				return null;

			Entry entry = (Entry)mapping[protocol];
			if (entry == null)
			{
				return null;
			}
			else
			{
				// An expired entry is cleared on lookup, so a later request sends a fresh query.
				if (entry.Expires < Simulator.Timer.Now)
				{
					mapping[protocol] = null;
					return null;
				}
				// A request is outstanding but unanswered; callers must treat this as unresolved.
				if (entry.Waiting)
					return null;

				return entry.HardwareAddress;
			}
		}


		/// <summary>
		/// Sends an request for searched protocol address. If the current entry has expired,
		/// it is removed from ArpCache. If a valid entry exists, nothing is sent.
		/// 
		/// This call is 'non blocking' call and returns immediatly.
		/// </summary>
		/// <param name="searchedProtocolAddress">Searched network address</param>
		public void RequestMappingToHw(NetworkAddress searchedProtocolAddress)
		{
			if (searchedProtocolAddress.PacketGroup != Packet.PacketGroup.NetworkLayer)
				throw new ArgumentException("Only addresses for network layer can be added to the ArpCache");

			Entry entry = (Entry) mapping[searchedProtocolAddress];
			// Any unexpired entry, including a waiting one, suppresses a duplicate request until
			// the 2 second wait lapses.
			if (entry != null) {
				if (entry.Expires < Simulator.Timer.Now)
					mapping[searchedProtocolAddress] = null;
				else
					return;
			}

			// Throws if the owner has no local address for this protocol, since the sender fields
			// need one.
			NetworkAddress locAddr = owner.GetLocalAddress(searchedProtocolAddress.PacketGroup, searchedProtocolAddress.PacketType);
			ArpPacket p = ArpPacket.CreatePacket((ArpPacket.HardwareType)hardwareType, (Packet.NetworkLayerPacketType) searchedProtocolAddress.PacketType, 
				owner.HardwareAddress.Length, searchedProtocolAddress.Length, ArpPacket.Operation.ArpRequest,
				owner.HardwareAddress.GetAddressBytes(), locAddr.GetAddressBytes(), null, searchedProtocolAddress.GetAddressBytes());

			// The placeholder has no addresses; only Waiting and Expires are meaningful on it.
			mapping[searchedProtocolAddress] = new Entry(null, null, 
				Simulator.Timer.GetTimeAfterDelay(DefaultResponseWaitingTimeout), true);

			PacketInfo pInfo = new PacketInfo(p);
			// Null next hop makes the adapter send the request to the broadcast address.
			pInfo.NextHopDestination = null;
			owner.SendPacket(pInfo);
		}

		/// <summary>
		/// Processes a packet required for correctly managing an ARP cache
		/// </summary>
		/// <param name="p">An instance of ArpPacket to be processed</param>
		public void ProcessPacket(ArpPacket p)
		{
			switch(p.Op) {
			case ArpPacket.Operation.ArpRequest:
				ProcessArpRequest(p);
				break;
			case ArpPacket.Operation.ArpResponse:
				ProcessArpResponse(p);
				break;
			case ArpPacket.Operation.RArpResponse:
				break;
			case ArpPacket.Operation.RArpRequest:
				break;
			}
		}

		/// <summary>
		/// Processes an ARP request packet - create a new instance of 
		/// Response packet and sends it
		/// </summary>
		/// <param name="p">An ARP request packet to be processed</param>
		public void ProcessArpRequest(ArpPacket p)
		{
			NetworkAddress locAddr;
			// Only requests for one of our own addresses are answered; the asker's mapping is
			// learned first so the reply can be addressed to it.
			if (owner.IsLocalAddress(p.TargetProtocolAddress, Packet.PacketGroup.NetworkLayer, (int)p.ProtocolTypeField, out locAddr)) {
				NetworkAddress senderAddress = locAddr.CreateNewAddress(p.SenderProtocolAddress);
				Add(senderAddress, 
					owner.HardwareAddress.CreateNewAddress(p.SenderHardwareAddress));
				ArpPacket response = ArpPacket.SwitchToArpResponse(p, owner.HardwareAddress);

				PacketInfo pInfo = new PacketInfo(response);
				// The sender mapping was just added, so the adapter resolves this next hop from
				// the cache instead of queuing it.
				pInfo.NextHopDestination = senderAddress;
				owner.SendPacket(pInfo);
			}
		}

		/// <summary>
		/// Processes an ARP response packet - if the current node is a recepient of the response packet,
		/// the response is just added to an ARP cache
		/// </summary>
		/// <param name="p">An ARP response packet to be processed</param>
		public void ProcessArpResponse(ArpPacket p)
		{
			NetworkAddress locAddr;
			// Responses for other stations are ignored even in promiscuous mode.
			if (owner.IsLocalAddress(p.TargetProtocolAddress, Packet.PacketGroup.NetworkLayer, (int)p.ProtocolTypeField,  out locAddr)) {
				NetworkAddress senderAddress = locAddr.CreateNewAddress(p.SenderProtocolAddress);
				Add(senderAddress, 
					owner.HardwareAddress.CreateNewAddress(p.SenderHardwareAddress));
			}
		}

		/// <summary>
		/// A class holding an information for one ARP mapping entry
		/// </summary>
		public class Entry
		{
			public NetworkAddress ProtocolAddress;
			public NetworkAddress HardwareAddress;
			public bool Waiting;
			public long Expires;

			public Entry(NetworkAddress protocol, NetworkAddress hw, long expires, bool waiting) 
			{
				ProtocolAddress = protocol;
				HardwareAddress = hw;
				Waiting = waiting;
				Expires = expires;
			}
		}
	}
}
