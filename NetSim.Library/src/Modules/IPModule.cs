using System;
using System.Xml;
using System.Diagnostics;
using NetSim.Core;

namespace NetSim.Library.Modules
{
	/// <summary>
	/// IP layer module.
	/// </summary>
	public class IPModule: Module, IIPRoutingModule
	{
		/// <summary>
		/// A generator of sequential numbers, used mainly as packet ID.
		/// </summary>
		protected ushort NextPacketIdentification
		{
			// Reads and increments under one lock, so concurrent senders never get the same
			// identification; after 65535 the ushort wraps to 0.
			get
			{
				ushort result;
				lock(_nextPacketIdentificationLock)
				{
					result = nextPacketIdentification; 
					nextPacketIdentification++;
				}
				return result;
			}
		}
		
		/// <summary>
		/// Initial time to live for a packet that this module sends
		/// </summary>
		protected byte NewPacketTimeToLive{get{return newPacketTimeToLive;} set{newPacketTimeToLive = value;}}

		/// <summary>
		/// Routing table.
		/// </summary>
		public RoutingTable RoutingTable{get{return routingTable;}}

	
		/// <summary>
		/// Starts at 1; identifications are reused after the ushort wraps.
		/// </summary>
		private ushort nextPacketIdentification = 1;
		private object _nextPacketIdentificationLock = new object();

		/// <summary>
		/// Default TTL for packets this module creates itself; forwarded packets keep their own
		/// TTL.
		/// </summary>
		private byte newPacketTimeToLive = 128;

		/// <summary>
		/// Routing table.
		/// </summary>
		protected RoutingTable routingTable;
		
		// Hashtable - (Int32 identification, IPv4Fragments fragments).
		private System.Collections.Hashtable fragments = new System.Collections.Hashtable();


		/// <summary>
		/// A name of the ICMP module.
		/// </summary>
		private string icmpModuleName;


		/// <summary>
		/// Constructor.
		/// </summary>
		public IPModule(): base()
		{
			routingTable = new RoutingTable();
		}


		/// <summary>
		/// Process a packet received from link layer.
		/// </summary>
		/// <remarks>Removes the packet in pInfo from the list of packets to receive.</remarks>
		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			// Filled by ShouldReceive with the local address the packet was sent to, then stored
			// in pInfo.ThisMachine.
			NetworkAddress thisMachine = default(NetworkAddress);			// invalid address initially


			IPPacket ipPacket = pInfo.Packet as IPPacket;

			if(ipPacket == null) return;


			// A packet not addressed to this node is forwarded, and the original pInfo is cleared
			// so no layer above gets it.
			if(!this.Node.ShouldReceive(ipPacket.DestinationIP, out thisMachine))
			{	// forward !
				// A new PacketInfo is used so that routing fields from the incoming link do not
				// carry over to the outgoing send.
				PacketInfo forwarded = new PacketInfo(ipPacket);
				forwarded.RemoteAddress = ipPacket.DestinationIP;
				this.ReRoutePacket(forwarded);

				pInfo = null;				// packet processed
				return;
			}
			// now, only packets for this computer are processed


			// packet for me:
			// -> de-fragment if neccessary
			if(ipPacket.HigherLayerPacket is UnknownPacket)
			{
				switch(ipPacket.Version){
				case 4:
					this.ReceiveIPv4Fragment(ref pInfo);
					break;
				default:
					// Only IPv4 is reassembled; other versions return with pInfo unchanged.
					Debug.Fail("not implemented");
					return;
				}
			}


			// de-encapsulate an IPPacket from the pInfo
			if(pInfo != null)
			{
				// Strips the IP header so the next module gets the transport packet, with the
				// addresses it needs to reply.
				pInfo.Packet = pInfo.Packet.HigherLayerPacket;
				pInfo.RemoteAddress = ipPacket.SourceIP;
				pInfo.ThisMachine = thisMachine;
			}
		}


		/// <summary>
		/// Receives an IPv4 packet bearing a fragment (or whole packet). Assembles fragments into a whole datagram.
		/// </summary>
		protected void ReceiveIPv4Fragment(ref PacketInfo pInfo)
		{
			CombineIPv4Fragments(ref pInfo);

			// pInfo can contain null:
			//	- if more fragment(s) of the packet (bearing the higher layer protocol) are remaining to be received
		}


		/// <summary>
		/// Combine IPV4 packet fragments.
		/// </summary>
		/// <remarks>Returns (in pInfo) packet being result of fragments combination.</remarks>
		protected void CombineIPv4Fragments(ref PacketInfo pInfo)
		{
			// Caller must pass an IPv4 packet whose payload is still an UnknownPacket.
			Debug.Assert(pInfo.Packet is IPv4Packet && pInfo.Packet.HigherLayerPacket is UnknownPacket);

			IPv4Packet ipv4Packet = pInfo.Packet as IPv4Packet;
			UnknownPacket higherLayerPacket = ipv4Packet.HigherLayerPacket as UnknownPacket;


			// Offset 0 with MoreFragments clear is an unfragmented packet and passes through
			// unchanged.
			if(ipv4Packet.FragmentOffset > 0 || (ipv4Packet.FlagsField & IPv4Packet.Flags.MoreFragments) != 0)
			{	// packet contains a fragment (or a whole packet)
				// Fragments are grouped by Identification only; source, destination and protocol
				// are not part of the key.
				IPv4Fragments fragments = (IPv4Fragments)this.fragments[ipv4Packet.Identification];
				if(fragments == null)
				{
					fragments = new IPv4Fragments();
					this.fragments.Add(ipv4Packet.Identification, fragments);
				}
		
				// Add returns true once the datagram is complete; the entry is then removed so a
				// later datagram reusing the ID starts fresh.
				if(fragments.Add(ipv4Packet))
				{	// we made the packet - replace contents of pInfo
					pInfo.Packet = fragments.GetCombinedPacket();
					this.fragments.Remove(ipv4Packet.Identification);					// forget fragments
				}
				else pInfo = null;														// don't want to go...
			}
		}


		/// <summary>
		/// Process packet to send - packet in PacketInfo pInfo.
		/// </summary>
		public override void SendPacket(ref PacketInfo pInfo)
		{
			// no need to send loopback packets
			if(pInfo.RemoteAddress.Loopback != null && pInfo.RemoteAddress.Loopback.Equals(pInfo.RemoteAddress))
			{
				// Loopback traffic goes straight back into this node's receive queue and never
				// reaches an adapter.
				Node.NewPacketToReceive(ID, pInfo);
				pInfo = null;
				return;
			}
		
	
			// ARP packet - don't need to care about...
			if(pInfo.Packet.Group == Core.Packet.PacketGroup.LinkLayer || pInfo.Packet.Group == Core.Packet.PacketGroup.Other || !(pInfo.RemoteAddress is IPAddress)) 
				return;


			// some other packet... route it...		
			ReRoutePacket(pInfo);

			// remove the packet
			pInfo = null;
		}


		/// <summary>
		/// For an IPv4Packet, finds route and sends.
		/// </summary>
		private void SendFragmentsIPv4(	byte headerLen, byte serviceType, ushort identification, IPv4Packet.Flags flags, ushort fragmentOffset, byte ttl, 
										byte protocol, IPv4Address sourceIP, IPv4Address destinationIP, Packet higherLayerPacket, 
										IAdapter adapter, NetworkAddress nextHopAddress, NetworkAddress thisMachineAddress)
		{
			// Payload length without the IP header; this is the amount split into fragments.
			int dataLength = higherLayerPacket.GetBytesCount();


			// HeaderLen counts 32-bit words, so 5 means 20 bytes; with MTU 1500 that gives 1480
			// data bytes.
			int maxDataInPacket = adapter.MTU - headerLen*4;
			if(dataLength <= maxDataInPacket)
			{	// dataLength fits in the packet
				IPv4Packet packet = new IPv4Packet(	headerLen, serviceType, (ushort)(headerLen*4 + dataLength), 
													identification, flags, fragmentOffset, 
													ttl, protocol, sourceIP, destinationIP);
				packet.HigherLayerPacket = higherLayerPacket;

				SendOneFragmentIPv4(packet, adapter, nextHopAddress, thisMachineAddress);
			}
			else
			{	// packet must be fragmented

				// the fragment data length (except the last fragment) must be multiple of 8, 
				// and must fit inside maximum packet payload
				maxDataInPacket = (maxDataInPacket/8)*8;


				ByteArrayList data = new ByteArrayList(dataLength);			// remaining data inside
				higherLayerPacket.AppendBytes(data);


				// With dataLength 3000 and 1480 per piece, pieces are 1480, 1480 and 40 bytes at
				// offsets 0, 185 and 370.
				for(int offset=0, fragmentLength; offset<dataLength; offset += fragmentLength)
				{
					fragmentLength = Math.Min(dataLength-offset, maxDataInPacket);

					UnknownPacket packetData = UnknownPacket.CreatePacket(data.Bytes, offset, fragmentLength);
				

					bool lastFragment = (offset + fragmentLength) == dataLength;
					ushort packetLength = (ushort)(headerLen*4 + fragmentLength);
					// The last piece keeps the caller's MoreFragments, so a middle fragment split
					// again still says more follow.
					IPv4Packet.Flags packetFlags = lastFragment ? flags : (flags | IPv4Packet.Flags.MoreFragments);
					// Adding to the incoming fragmentOffset makes re-fragmenting an existing
					// fragment keep its position in the original datagram.
					ushort packetOffset = (ushort)(fragmentOffset + offset/8);	


					IPv4Packet packet = new IPv4Packet(	headerLen, serviceType, packetLength, 
														identification, packetFlags, packetOffset, 
														ttl, protocol, sourceIP, destinationIP);
					packet.HigherLayerPacket = packetData;

					SendOneFragmentIPv4(packet, adapter, nextHopAddress, thisMachineAddress);
				}
			}
		}



		/// <summary>
		/// Sends one IPV4 packet fragment.
		/// </summary>
		private void SendOneFragmentIPv4(IPv4Packet packet, IAdapter adapter, NetworkAddress nextHopAddress, NetworkAddress thisMachineAddress)
		{
			PacketInfo pInfo = new PacketInfo(packet);
			pInfo.UseAdapter = adapter;
			pInfo.RemoteAddress = packet.DestinationIP;
			pInfo.NextHopDestination = nextHopAddress;
			pInfo.ThisMachine = thisMachineAddress;
		
			// The base class fills in the rest of the PacketInfo and queues it for sending.
			base.SendNewPacket(pInfo);				// finish initialization of PacketInfo
		}



		/// <summary>
		/// Gets the module's settings from xmlModuleNode XML node. Module settings are contained in its child nodes.
		/// </summary>
		/// <remarks>Gets routes from the configurating XML file.</remarks>
		public override void XmlConfigure(XmlDocument document)
		{
			// 'Routes'
			XmlNode routesNode = document.DocumentElement.FirstChild;
			while(routesNode != null && routesNode.Name != "Routes") routesNode = routesNode.NextSibling;
			// A configuration without 'Routes' is an error, while a missing ICMP module only gives
			// a warning.
			if(routesNode == null) throw new InitializationException("No 'Routes' node found");


			// 'Route' - entries
			XmlNode routeNode = routesNode.FirstChild;
			while(routeNode != null)
			{
				if(routeNode.Name == "Route") XmlConfigureRoute(routeNode);
				routeNode = routeNode.NextSibling;
			}



			// search for the name of the accompanying ICMP module
			XmlNode icmpModuleNode = document.DocumentElement.FirstChild;
			while(icmpModuleNode != null && icmpModuleNode.Name != "IcmpModule") icmpModuleNode = icmpModuleNode.NextSibling;
			// Without an ICMP module name, unreachable and TTL-expired packets are dropped with no
			// report.
			if(icmpModuleNode == null || icmpModuleNode.InnerText == string.Empty)
				Simulator.GetInstance().Events.Warning(string.Format("No 'IcmpModule' for the router at node {0} specified - the router cannot send ICMP messages.", Node.Name));
			else
				icmpModuleName = icmpModuleNode.InnerText;
		}


		private void XmlConfigureRoute(XmlNode routeNode)
		{
			RoutingTable.Entry re = new RoutingTable.Entry();

			for(XmlNode node = routeNode.FirstChild; node != null; node = node.NextSibling)
			{	
				// string.IsInterned returns null for names not in the intern pool, so those never
				// match a case and are skipped.
				switch(string.IsInterned(node.Name)){
				case "Network":
					re.Network = IPAddress.Parse(node.InnerText);
					break;
				case "Mask":
					re.Mask = IPAddress.Parse(node.InnerText);
					break;
				case "Gateway":
					re.Gateway = IPAddress.Parse(node.InnerText);
					break;
				case "Device":
					re.Device = node.InnerText;
					break;
				}
			}

			// Network and mask are required, plus a gateway or a device. If both are given, the
			// gateway takes priority when routing.
			if(re.Network == null || re.Mask == null || (re.Gateway == null && re.Device == null))
				throw new InitializationException("Not all mandatory values specified for the route");
			routingTable.Add(re);
		}



		/// <summary>
		/// Determines appropriate route, sets destination MAC address to gateway MAC address or actual node MAC address and passes on the packet.
		/// </summary>
		private void ReRoutePacket(PacketInfo pInfo)
		{
			Debug.Assert(pInfo.RemoteAddress is IPAddress);
			
			byte version = ((IPAddress)pInfo.RemoteAddress).IPVersion;
			switch(version){
			case 4:
				ReRoutePacketIPv4(pInfo);
				break;
			default:
				Debug.Fail("IP version not implemented");
				break;
			}
		}


		/// <summary>
		/// Determines appropriate route, sets destination MAC address to gateway MAC address or actual node MAC address and passes on the packet.
		/// </summary>
		private void ReRoutePacketIPv4(PacketInfo pInfo)
		{
			IPv4Packet ipv4Packet = pInfo.Packet as IPv4Packet;
			
			// Leaves UseAdapter null when no route or adapter is found.
			InitRoutingPacketInfo(pInfo);			// now brings Ethernet address (if any)
													// can modify pInfo.RemoteAddress
			if(pInfo.UseAdapter == null)
			{
				if(ipv4Packet != null) HandleUnreacheableDestination(ipv4Packet);
			}
			else
			{	// there is a connection
				if(ipv4Packet != null)
				{	// don't care for TTL - applies only to IPv4 packets
					// A packet arriving with TTL 1 would reach 0 on this hop, so it is reported
					// and dropped rather than sent.
					if(ipv4Packet.TimeToLive == 1)
					{
						HandleTtlExceeded(ipv4Packet);
						return;			// cannot forward packet anymore !!!
					}
					else ipv4Packet.TimeToLive--;
				}

				// set source IP address correctly
				if(pInfo.Socket != null)
				{
					// Assumes InitRoutingPacketInfo set ThisMachine to an IP address; the cast
					// throws otherwise.
					IPAddress thisMachineAddr = (IPAddress)pInfo.ThisMachine;		// must be IP address - supports only IPv4 now
					pInfo.Socket.SetLocalEndPoint(thisMachineAddr.ToSystemIPAddress(), 0);
				}


				// Non-IPv4 payloads always go the wrapping path, which builds a fresh IPv4 header
				// and fragments if needed.
				if(ipv4Packet != null && (pInfo.UseAdapter).MTU >= ipv4Packet.TotalLength)	
					base.SendNewPacket(pInfo);				// finish initialization of PacketInfo
				else
					SendWrappedAndFragmentedIPv4(pInfo, ipv4Packet);
			}
		}



		/// <summary>
		/// Sends IPv4 packet as it is or wrapped in an IPv4 packet (maybe fragmented)
		/// </summary>
		private void SendWrappedAndFragmentedIPv4(PacketInfo pInfo, IPv4Packet ipv4Packet)
		{
			if(ipv4Packet != null)
				SendFragmentsIPv4(	ipv4Packet.HeaderLen, ipv4Packet.ServiceType, ipv4Packet.Identification, ipv4Packet.FlagsField, ipv4Packet.FragmentOffset, ipv4Packet.TimeToLive,
									ipv4Packet.Protocol, ipv4Packet.SourceIPv4, ipv4Packet.DestinationIPv4, ipv4Packet.HigherLayerPacket,
									pInfo.UseAdapter, pInfo.NextHopDestination, pInfo.ThisMachine);
			else
			{
				byte protocol = 0;
				try
				{
					// The packet type becomes the IPv4 protocol field. It must fit in a byte, or
					// the packet is dropped with a warning.
					protocol = checked((byte)pInfo.Packet.Type);
				}
				catch(OverflowException)
				{
					Simulator.GetInstance().Events.Warning(string.Format("Packet type {0} is too large to fit into IPv4 header.", pInfo.Packet.Type));
					return;
				}
				// HeaderLen 5 means a 20-byte header with no options; the ID comes from the shared
				// sequence.
				SendFragmentsIPv4(	5, 0, NextPacketIdentification, IPv4Packet.Flags.None, 0, NewPacketTimeToLive,
									protocol, (IPv4Address)pInfo.ThisMachine, (IPv4Address)pInfo.RemoteAddress, pInfo.Packet,
									pInfo.UseAdapter, pInfo.NextHopDestination, pInfo.ThisMachine);
			}
		}



		/// <summary>
		/// Initializes the routing fields of the PacketInfo: the adapter to use and the next hop.
		/// </summary>
		private void InitRoutingPacketInfo(PacketInfo pInfo)
		{	
			base.Node.InitPacketInfo(pInfo);


			// The node has already chosen a next hop, so the routing table is not consulted.
			if(pInfo.NextHopDestination != null) return;			// already initialized


			RoutingTable.Entry route = routingTable.Get((IPAddress) pInfo.RemoteAddress);
			if(route != null)
			{	
				if(route.Gateway != null) 
				{	// find route to the gateway
					// Routing is resolved toward the gateway, but the final destination address is
					// restored afterwards.
					var old = pInfo.RemoteAddress;
					pInfo.RemoteAddress = route.Gateway;
					base.Node.InitPacketInfo(pInfo);
					pInfo.RemoteAddress= old;
				}
				else
				{	// direct route
					pInfo.UseAdapter = this.Node.GetAdapter(route.Device);
				}

				
				// A route whose gateway or device gives no adapter is reported here, and the
				// caller then treats it as unreachable.
				if(pInfo.UseAdapter == null)				
					Simulator.GetInstance().Events.Warning(string.Format("Wrong entry in the StaticRouter routing table: '{0}'", route));	
			}
			return;
		}



		/// <summary>
		/// Handle the problem appeared.
		/// </summary>
		private void HandleUnreacheableDestination(IPv4Packet packet)
		{
			if(icmpModuleName == null) return;
						
			IModule module = Node.GetModule(icmpModuleName);
			// A module with the configured name but of another type is ignored in silence.
			if(module == null || !(module is IcmpModule)) return;


			// pour an ICMP message into the ICMP module.
			IcmpModule icmpModule = (IcmpModule)module;
			icmpModule.UnreacheableDestination(packet, IcmpUnreacheablePacket.Code.NetUnreacheable);
		}



		/// <summary>
		/// Handle the problem appeared.
		/// </summary>
		private void HandleTtlExceeded(IPv4Packet packet)
		{
			if(icmpModuleName == null) return;
						
			IModule module = Node.GetModule(icmpModuleName);
			if(module == null || !(module is IcmpModule)) return;


			// pour an ICMP message into the ICMP module.
			IcmpModule icmpModule = (IcmpModule)module;
			icmpModule.TimeExceeded(packet, IcmpTimeExceededPacket.Code.TtlCountExceeded);
		}
	}
}
