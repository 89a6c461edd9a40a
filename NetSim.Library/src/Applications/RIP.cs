using System;

using System.Collections;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Xml;

using NetSim.Core;
using NetSim.Library.Modules;

namespace NetSim.Library.Applications
{
	/// <summary>
	/// Application implementing RIPv2 protocol (with some deviations). 
	/// It uses given IPv4 routing module for incoming/outcoming route updates.
   /// </summary>
	public class Rip : NodeApplication
	{
      /// <summary>
      /// Per-route RIP state kept in RoutingTable.Entry.PrivateData. Its presence marks a route as
      /// learned through RIP. Only such routes are updated or expired here.
      /// </summary>
      protected class TableEntryData
      {
         public uint Distance;
         public ushort RouteTag;
         /// <summary>
         /// Absolute expiry time, in the units of Simulator.Timer.
         /// </summary>
         public long Expires;

         public TableEntryData(uint distance, ushort routeTag, long expires)
         {
            Distance = distance;
            RouteTag = routeTag;
            Expires = expires;
         }
      }


      ushort RipPort = 520; // default UDP port on which to run the server
		int RoutingInfoSendInterval = 30000;  // in ms, 30 s by default
      int RouteEntryRemovalTimeout = 180000; // in ms, 180 s by default
		int RouteEntriesPerUpdateMessage = 25;	// max Route entries per RIP packet
		/// <summary>
		/// This is a count of 20-byte route entries, not a byte size. The receive buffer is
		/// ReceiveBufferLength*20+4 bytes, so 1004 gives 20084.
		/// </summary>
		int ReceiveBufferLength = 1004;	// receive buffer size factor, generous to be sure

      bool PassiveMode = false; // if true, the node will not start sending route updates


      ArrayList neighborRouters = new ArrayList();	// the addresses where the route updates will be sent

		Thread updateThread;		// thread responsible for sending updates
		AutoResetEvent updateThreadWait;		// to make the waiting in the update thread interruptable

		NetSimSocket socket;	// used for sending and receiving RIP packets
      
		string routingModuleName;	// the name of the routing module this RIP app is bound to
		IIPRoutingModule routingModule;	// the IP routing module where the learned RIP information is put (and retrieved)


		/// <summary>
		/// Constructor
		/// </summary>
		public Rip()
		{
		}

		/// <summary>
		/// Application entry-point
		/// </summary>
		/// <returns>
		/// Returns application result code.
		/// </returns>
		protected override int Run()
		{
         routingModule = Node.GetModule(routingModuleName) as IIPRoutingModule;
			if (routingModule == null)
			{
				Simulator.GetInstance().Events.Error(String.Format("Rip application at node '{0}': No routing module with name '{1}'", Node.Name, routingModuleName));
				return -1;
			}

			socket = new NetSimSocket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp, Node);
			// The socket is bound to RipPort on every address. It is used both for receiving and
			// for sending updates.
			socket.Bind(new IPEndPoint(System.Net.IPAddress.Any, RipPort), true);	// allow reuse of socket, since we will not send through it

			// create update thread
			updateThreadWait = new AutoResetEvent(false);
			updateThread = new Thread(new ThreadStart(UpdateThread));
			updateThread.Name = "RipUpdateThread";
         ThreadList.Add(updateThread);
			updateThread.Start();

			// Room for ReceiveBufferLength route entries plus the 4-byte header.
			byte[] buffer = new byte[ReceiveBufferLength*20+4];

			// receiver thread
			EndPoint senderEndPoint = new IPEndPoint(System.Net.IPAddress.Any, 0);
			while (true)
			{
				int length = buffer.Length;
				try
				{
					length = socket.ReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref senderEndPoint);
				}
				catch (SocketException e)
				{
					// A failed receive is logged and skipped. The loop never exits, so Run never
					// returns after a successful start.
					Simulator.GetInstance().Events.Notice("RIP: Exception caught while receiving message - buffer not large enough?", e);
					continue;
				}

				// The sender's address becomes the next hop for every entry in the packet.
				ProcessIncomingMessage(buffer, 0, length, IPAddress.CreateAddress(((IPEndPoint)senderEndPoint).Address));
			}
		}

		/// <summary>
		/// Processes a RIP packet (request or response)
		/// </summary>
		/// <remarks>
		/// Packet is not validated for UDP origin, i.e. the route contained 
		/// in the packet may not be reachable. It is correct to process these packets
		/// since it is possible that the origin of the broadcast message that is not
		/// from our direct neighbor may be on the network where there currenty is no
		/// route.
		/// </remarks>
		/// <param name="message">Message buffer</param>
		/// <param name="offset">Buffer offset where RIP packet starts</param>
		/// <param name="length">Packet length</param>
		/// <param name="nextHop">Source IP address</param>
		private void ProcessIncomingMessage(byte[] message, int offset, int length, IPAddress nextHop)
		{
			if (message == null || offset < 0 || length < 4 || length > message.Length - offset)
				return;	// too short for a RIP header or outside the buffer

			byte command = message[offset++];
			byte version = message[offset++];
			// The two byte reads plus the skipped reserved field make up the 4-byte header.
			length -= 4;
			offset += 2;	// skip reserved field

			// now we process input in 20 byte sized chunks

			if (version != 2)
				return;	// wrong version

			switch(command)
			{
				case 1:	// request
					// The request body is not parsed. It only wakes the update thread, so the
					// whole table goes out early to the configured neighbors, not to the
					// requester.
					updateThreadWait.Set();
					break;
				case 2:	// response (update)
					// Trailing bytes shorter than an entry are ignored. For example, 49 payload
					// bytes give 2 entries and 9 bytes are dropped.
					while (length >= 20)	// 20 bytes per route entry
					{
						ProcessOneEntry(message, offset, nextHop);
						offset += 20;
						length -= 20;
					}
					break;
			}
		}

		/// <summary>
		/// Processes one route update (RTE)
		/// </summary>
		/// <param name="message"></param>
		/// <param name="offset"></param>
		/// <param name="nextHop"></param>
		private void ProcessOneEntry(byte[] message, int offset, IPAddress nextHop)
		{
			// parse route entry
			ushort addressFamily = ByteArrayList.ToUInt16(message, offset);
			offset += 2;
			ushort routeTag = ByteArrayList.ToUInt16(message, offset);
			offset += 2;
			IPv4Address network = IPv4Address.CreateAddress(message, offset);
			offset += 4;
			IPv4Address mask = IPv4Address.CreateAddress(message, offset);
			offset += 4;
			IPv4Address entryNextHop = IPv4Address.CreateAddress(message, offset);
			offset += 4;
			uint metric = ByteArrayList.ToUInt32(message, offset);
			offset += 4;

			// All fields are read before this check, so a non-IPv4 entry still has to be 20 bytes
			// long.
			if (addressFamily != 2)	// Address family
				return;	// we are interested in IPv4 addresses only

			// add the entry to the rotuing table


			RoutingTable rt = routingModule.RoutingTable;
			lock (rt.SyncRoot)
			{
				// Lookup is by exact network and mask.
				RoutingTable.Entry existingEntry = rt.Get(network, mask);
				if (existingEntry == null)
				{
					// add new entry
					RoutingTable.Entry newEntry = new RoutingTable.Entry(network, mask, nextHop, null);
					newEntry.PrivateData = new TableEntryData(metric+1, routeTag, 
						Simulator.Timer.GetTimeAfterDelay(RouteEntryRemovalTimeout*10000L));
					rt.Add(newEntry);
				}
				else
				{
					// Routes without TableEntryData came from elsewhere and are never overwritten
					// by RIP.
					TableEntryData teData = existingEntry.PrivateData as TableEntryData;
					if (teData != null)
					{
						// we should also check here whether the existing entry was not the default
						// route (to us) obtained in some manner else that through RIP - however such situation should not happen
						bool update = false;

						// A strictly shorter distance is accepted from any router.
						if (teData.Distance > metric+1)
							update = true;	// shorter metrics allways accepted

						// Once expired, the entry takes any advertisement, even a longer one.
						if (teData.Expires < Simulator.Timer.Now)
							update = true;	// expired entry

						if (update)
						{
							existingEntry.Gateway = nextHop;
							teData.Distance = metric+1;
							teData.RouteTag = routeTag;
							teData.Expires = Simulator.Timer.GetTimeAfterDelay(RouteEntryRemovalTimeout*10000L);						
						}
						else
						{
							// The current gateway repeating the same distance only refreshes the
							// timer. A higher metric from it is not applied, so the entry keeps
							// its old distance until it expires.
							if (existingEntry.Gateway.Equals(nextHop) &&	// entries from the same router?
								teData.Distance == metric+1)	// with the same metric?
								teData.Expires = Simulator.Timer.GetTimeAfterDelay(RouteEntryRemovalTimeout*10000L);						
						}
					}
				}
			} // lock
		}

		/// <summary>
		/// Main routing update thread.
		/// </summary>
		/// <remarks>
		/// This thread periodically sends route updates and removes expired entries.
		/// </remarks>
		private void UpdateThread()
		{
			ArrayList updateMessages = new ArrayList();	// route updates to send to neighbor routers 
			// Capacity is RouteEntriesPerUpdateMessage entries plus the header: 25*20+4 = 504
			// bytes.
			ByteArrayList updateMessageBytes = new ByteArrayList(RouteEntriesPerUpdateMessage*20 + 4);	// the update message being filled; full ones go to updateMessages

			ArrayList entriesToDelete = new ArrayList();

			while (true)
			{
				// prepare routing information update messages

				RoutingTable rtable = routingModule.RoutingTable;
				lock (rtable.SyncRoot)
				{
					// Expired entries are only collected here and removed after the loop, so the
					// table is not modified while it is being enumerated.
					foreach (RoutingTable.Entry entry in rtable)
					{
						TableEntryData te = entry.PrivateData as TableEntryData;

						// Routes with null PrivateData, i.e. not learned through RIP and with no
						// other data, are still advertised with tag 0 and metric 1.
						if (entry.PrivateData != null && te == null)
							continue;	// we have routing information from another origin there
							// this route will not be propagated. We will not use default route
							// from RIP, sorry.

						if (entry.Network.IPVersion != 4 ||	// we are interested in IPv4 addresses only
							entry.Mask.IPVersion != 4 ||
							(entry.Gateway != null && entry.Gateway.IPVersion != 4))
							continue;	

                  // Expiry applies only to RIP-learned routes. An expired route is dropped without
                  // being advertised.
                  if (te != null && te.Expires < Simulator.Timer.Now)	// expired
                  {
                     entriesToDelete.Add(entry);
                     continue;
                  }

						// This check comes after the expiry check, so passive mode still ages out
						// learned routes.
						if (PassiveMode)
							continue;
					
						// The header is written lazily at the start of each message: command 2
						// (response), version 2, reserved 0.
						if (updateMessageBytes.Count == 0)
						{
							// add header
							updateMessageBytes.AddByte(2);
							updateMessageBytes.AddByte(2);
							updateMessageBytes.AddUInt16(0);
						}
					
						updateMessageBytes.AddUInt16(2);	// address family IPv4
						if (te != null)
							updateMessageBytes.AddUInt16(te.RouteTag);
						else
							updateMessageBytes.AddUInt16(0);
						updateMessageBytes.AddBytes(entry.Network.GetAddressBytes());
						updateMessageBytes.AddBytes(entry.Mask.GetAddressBytes());
						if (entry.Gateway != null)
							updateMessageBytes.AddBytes(entry.Gateway.GetAddressBytes());
						else
							updateMessageBytes.AddUInt32(0);
						if (te != null)
							updateMessageBytes.AddUInt32(te.Distance);
						else
							updateMessageBytes.AddUInt32(1);

						// The message is full once it holds exactly RouteEntriesPerUpdateMessage
						// entries. Its bytes are copied out and the builder is reused for the next
						// message.
						if (updateMessageBytes.Count == updateMessageBytes.Capacity)	
						{	// create a new message for next entries
							byte[] messageBytes = new byte[updateMessageBytes.Count];
							updateMessageBytes.CopyTo(messageBytes, 0);
							updateMessages.Add(messageBytes);
							updateMessageBytes.Clear();
						}
					}
					foreach(RoutingTable.Entry e in entriesToDelete)
						rtable.Remove(e);
				} // lock

            entriesToDelete.Clear();

				// send updates (responses) to the neighbor routers
				foreach (IPAddress neighborRouter in neighborRouters)
				{
					// Updates go only to the configured neighbors, never as a broadcast.
					IPEndPoint ep = new IPEndPoint(neighborRouter.ToSystemIPAddress(), RipPort);

					foreach (byte[] m in updateMessages)
						socket.SendTo(m, ep);

					// The last, partly filled message is sent straight from the builder.
					if (updateMessageBytes.Count > 0)
						socket.SendTo(updateMessageBytes.Bytes, 0, updateMessageBytes.Count, SocketFlags.None, ep);
				}
		
				// clean
				updateMessages.Clear();
				updateMessageBytes.Clear();


				// Several requests arriving during one interval cause only one early send, since
				// the AutoResetEvent stays set once.
				updateThreadWait.WaitOne(RoutingInfoSendInterval, false); // this is correct for requests as well, since we don't want to flood routers
			}
		}

		#region XML configuration

		/// <summary>
		/// Reads the configuration information from given XML document section
		/// <summary>
		/// <param name="document">
		/// The configuration XML document.
		/// </param>
		public override void XmlConfigure(System.Xml.XmlDocument document)
		{
			XmlElement root = document.DocumentElement;

			// Unknown elements are ignored. A repeated scalar element overwrites the earlier
			// value.
			for (XmlNode node = root.FirstChild; node != null; node = node.NextSibling)
				switch(node.Name)
				{
               case "Port": SetPort(node.InnerText); break;
               case "RoutingInfoSendInterval": SetRoutingInfoSendInterval(node.InnerText); break;
               case "RouteEntryRemovalTimeout": SetRouteEntryRemovalTimeout(node.InnerText); break;
               case "RouteEntriesPerUpdateMessage": SetRouteEntriesPerUpdateMessage(node.InnerText); break;
               case "ReceiveBufferLength": SetReceiveBufferLength(node.InnerText); break;
               case "RoutingModuleName": SetRoutingModuleName(node.InnerText); break;
               case "NeighborRouters": SetNeighborRouters(node); break;
					case "Passive": SetPassive(node.InnerText); break;
            }

         // The check comes after the loop because the element may appear anywhere.
         if (routingModuleName == null) throw new InitializationException(String.Format("No 'RoutingModuleName' specified in RIP configuration file at node '{0}'", Node.Name));
		}

		/// <summary>
		/// Parses a given 'Port' value and sets corresponding member of this class
		/// or throws an exception
		/// </summary>
		/// <param name="value">Value parsed</param>
		private void SetPort(string value)
		{
			try {	RipPort = UInt16.Parse(value); }
			catch (Exception e) { throw new InitializationException(String.Format("Error parsing 'Port' value in RIP configuration file at node '{0}'", Node.Name), e); }
		}

		/// <summary>
		/// Parses a given 'RoutingInfoSendInterval' value and sets corresponding member of this class
		/// or throws an exception
		/// </summary>
		/// <param name="value">Value parsed</param>
		private void SetRoutingInfoSendInterval(string value)
		{
			try {	RoutingInfoSendInterval = Int32.Parse(value); }
			catch (Exception e) { throw new InitializationException(String.Format("Error parsing 'RoutingInfoSendInterval' value in RIP configuration file at node '{0}'", Node.Name), e); }
		}

		/// <summary>
		/// Parses a given 'RouteEntryRemovalTimeout' value and sets corresponding member of this class
		/// or throws an exception
		/// </summary>
		/// <param name="value">Value parsed</param>
		private void SetRouteEntryRemovalTimeout(string value)
		{
			try {	RouteEntryRemovalTimeout = Int32.Parse(value); }
			catch (Exception e) { throw new InitializationException(String.Format("Error parsing 'RouteEntryRemovalTimeout' value in RIP configuration file at node '{0}'", Node.Name), e); }
		}

		/// <summary>
		/// Parses a given 'RouteEntriesPerUpdateMessage' value and sets corresponding member of this class
		/// or throws an exception
		/// </summary>
		/// <param name="value">Value parsed</param>
		private void SetRouteEntriesPerUpdateMessage(string value)
		{
			try {	RouteEntriesPerUpdateMessage = Int32.Parse(value); }
			catch (Exception e) { throw new InitializationException(String.Format("Error parsing 'RouteEntriesPerUpdateMessage' value in RIP configuration file at node '{0}'", Node.Name), e); }
		}

		/// <summary>
		/// Parses a given 'ReceiveBufferLength' value and sets corresponding member of this class
		/// or throws an exception
		/// </summary>
		/// <param name="value">Value parsed</param>
		private void SetReceiveBufferLength(string value)
		{
			try {	ReceiveBufferLength = Int32.Parse(value); }
			catch (Exception e) { throw new InitializationException(String.Format("Error parsing 'ReceiveBufferLength' value in RIP configuration file at node '{0}'", Node.Name), e); }
		}

		/// <summary>
		/// Parses a given 'RoutingModuleName' value and sets corresponding member of this class
		/// or throws an exception
		/// </summary>
		/// <param name="value">Value parsed</param>
		private void SetRoutingModuleName(string value)
		{
			routingModuleName = value;
		}

		/// <summary>
		/// Parses list of neighbor routers from configuration file
		/// </summary>
		/// <param name="node">Node to parse</param>
		private void SetNeighborRouters(XmlNode node)
		{
			XmlNode child = node.FirstChild;
			try
			{
				while (child != null)
				{
					if (child.Name == "Router")
					{
						IPAddress routerAddress = IPAddress.Parse(child.InnerText);
						// Neighbors accumulate across NeighborRouters elements. A duplicate
						// address receives each update twice.
						neighborRouters.Add(routerAddress);
					}
					child = child.NextSibling;
				}
			}
			catch(Exception e)
			{
				throw new InitializationException(String.Format("Error parsing 'Router' value in RIP configuration file at node '{0}'", Node.Name), e);
			}
		}

		private void SetPassive(string value)
		{
			try {  PassiveMode = Boolean.Parse(value); }
			catch (Exception e) { throw new InitializationException(String.Format("Error parsing 'Passive' value in RIP configuration file at node '{0}'", Node.Name), e); }
		}

		#endregion
	}
}
