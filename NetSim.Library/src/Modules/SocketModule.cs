using System;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Net;
using NetSim.Core;

namespace NetSim.Library.Modules
{
	/// <summary>
	/// Module to demultiplex segments to applications via sockets.
	/// </summary>
	/// <remarks>Supports TCP and UDP with IP protocol version 4.</remarks>
	public class SocketModule: Module, ISocketModule
	{
		/// <summary>
		/// StdModule name.
		/// </summary>
		public static readonly string StdModuleName = "SocketModule";

		/// <summary>
		/// Ephemeral range used for ports picked on connect or send.
		/// </summary>
		protected const ushort minDynamicPortNumber = 49152;	// minimal dynamic port number RFC6335
		protected const ushort maxDynamicPortNumber = 65535;	// maximal dynamic port number RFC6335
		
		protected const ushort minBindPortNumber = 1024;		// minimal port number RFC6335
		/// <summary>
		/// Range used when a bind asks for port 0.
		/// </summary>
		protected const ushort maxBindPortNumber = 5000;		// maximal port number smaller than 49152


		private SocketCollection tcpSockets;
		private SocketCollection udpSockets;



		/// <summary>
		/// Gets a port number that is surely unused.
		/// </summary>
		/// <remarks>choice of the number done repeatedly, TCP and UDP have independent port number collections</remarks>
		protected ushort GetUnassignedPortNumber(ProtocolType protocol, bool bind)
		{
			SocketCollection sockets;
			if(protocol == ProtocolType.Udp)
				sockets = udpSockets;
			else if(protocol == ProtocolType.Tcp)
				sockets = tcpSockets;
			else
				throw new ArgumentException("Only TCP and UDP protocols are supported", "protocol");
			

			ushort minPort = bind ? minBindPortNumber : minDynamicPortNumber;
			ushort maxPort = bind ? maxBindPortNumber : maxDynamicPortNumber;
			ushort guessedPort;
			while(true)
			{
				// Random.Next excludes its upper bound, so 5000 and 65535 are never picked. The
				// loop never ends if every port in range is taken.
				guessedPort = (ushort)Simulator.Random.Next(minPort, maxPort);
				if(!sockets.ContainsLocalPort(guessedPort, null))
					break;
			}
			return guessedPort;		
		}




		/// <summary>
		/// Constructor. 
		/// </summary>
		public SocketModule()
		{
			tcpSockets = new SocketCollection();
			udpSockets = new SocketCollection();
		}




		/// <summary>
		/// Find matching NetSimSocket.
		/// </summary>
		/// <remarks>All NetSimSocket's contained in this.tcpSockets and this.udpSockets are accessible only through this instance and only through this method.</remarks>
		/// <param name="protocol">Protocol type specifies where to search.</param>
		/// <param name="remoteAddress">Remote IP or null.</param>
		/// <param name="remotePort">Remote TCP or UDP port number.</param>
		/// <param name="localAddress">Local IP or null.</param>
		/// <param name="localPort">Local TCP or UDP port number.</param>
		/// <returns>Found NetSimSocket or null.</returns>
		public NetSimSocket FindSocket(ProtocolType protocol, IPAddress remoteAddress, ushort remotePort, IPAddress localAddress, ushort localPort)
		{
			NetSimSocket socket = null;
			switch(protocol)
			{
				case ProtocolType.Tcp:
					socket = tcpSockets.Get(remoteAddress, remotePort, localAddress, localPort);
					break;
				case ProtocolType.Udp:
					// UDP matches on the local endpoint only; remote address and port are ignored.
					socket = udpSockets.Get(localAddress, localPort);
					break;
			}
			return socket;
		}




		/// <summary>
		/// Processes the packet received from the link layer and passes it towards the network layer.
		/// </summary>
		/// <remarks>Removes the packet in pInfo from the list of packets to receive.</remarks>
		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			Debug.Assert(!(pInfo == null));


			SocketDataPacket sdp = pInfo.Packet as SocketDataPacket;													// got a packet to deliver?
			if(sdp == null) return;																						//  no

			IPAddress remoteIP = pInfo.RemoteAddress as IPAddress;														// got actual IP addresses?
			IPAddress localIP = pInfo.ThisMachine as IPAddress;
			if(remoteIP == null || localIP == null) return;																//  unable to deliver...


			NetSimSocket socket = pInfo.Socket;																			// find corresponding socket
			// A socket already attached to the packet takes priority over lookup.
			if(socket == null) socket = FindSocket(sdp.Protocol, remoteIP, sdp.RemotePort, localIP, sdp.LocalPort);		// assigned (connected) socket or...
			// Packets with no matching socket are dropped.
			if(socket == null){ pInfo = null; return; }																	// ...no socket found, discard packet


			// now we have socket and actual IP addresses

			// prepare data for the socket to save somewhere
			socket.SetLocalEndPoint(localIP.ToSystemIPAddress(), sdp.LocalPort);										// set LocalIPEndPoint if not yet set
			
			// Data is stored before control flags are handled, so a packet carrying both data and
			// EndOfData still delivers its data.
			if(sdp.Data.Length > 0)																						// socket application wants to transfer data
			{
				SocketFlags flags = 0;
				if((sdp.Options & SocketDataPacket.TransferOptions.OutOfBandData) != 0) flags |= SocketFlags.OutOfBand;	// transform options into socket flags
				System.Net.IPEndPoint remoteEndPoint = new System.Net.IPEndPoint(remoteIP.ToSystemIPAddress(), sdp.RemotePort);
				socket.NewData(sdp.Data, flags, remoteEndPoint);														// save data so as not to discard, application takes it later
			}



			ReceivePacketNoData(sdp, remoteIP, localIP, socket);	// control information processing

			// finish the packet
			pInfo = null;
		}



		/// <summary>
		/// Processes packets without data.
		/// </summary>
		/// <returns>true if anything happened</returns>
		private bool ReceivePacketNoData(SocketDataPacket sdp, IPAddress remoteIP, IPAddress localIP, NetSimSocket socket)
		{
			Debug.Assert(sdp != null && socket != null);
			
			// Flags are checked in priority order, and only the first matching one is handled.
			if((sdp.Options & SocketDataPacket.TransferOptions.Connect) != 0)											// connection request has come
			{
				Debug.Assert(socket.SocketType == SocketType.Stream);

				TcpPacket tcp = (TcpPacket)sdp.HigherLayerPacket;

				// try to set the socket ConnectionInfo to listen
				lock(socket.CInfo)
				{	// if the socket allows connections, the lock must not be freed until the connection is comletely accepted by application (NetSimSocket.NewConnectionRequet())
					// Connection requests are registered only while the socket is listening;
					// otherwise they are dropped.
					if(socket.CInfo.CurrentState == Core.ConnectionInfo.State.Listen)
					{
						System.Net.IPEndPoint remoteEP = new System.Net.IPEndPoint(remoteIP.ToSystemIPAddress(), sdp.RemotePort);
						System.Net.IPEndPoint localEP = new System.Net.IPEndPoint(localIP.ToSystemIPAddress(), sdp.LocalPort);
						socket.NewConnectionRequest(remoteEP, localEP, tcp.SeqNumber, tcp.Window);				// register connection
					}
				}

				return true;																							// anything happened
			}

			else if((sdp.Options & SocketDataPacket.TransferOptions.Disconnect) != 0)
			{
				socket.Reset();																							// only the socket is reset, an emulated hardware reboot led to malfunction
				return true;																							// anything happened
			}

			else if((sdp.Options & SocketDataPacket.TransferOptions.EndOfData) != 0)
			{
				ShutdownReceive(socket);
				return true;
			}

			else
				return false;
		}



		/// <summary>
		/// Checks if local endpoint is valid, sets it if not set.
		/// </summary>
		private void CheckLocalEndPoint(NetSimSocket socket)
		{
			if(socket.LocalEndPoint == null)
				socket.SetLocalEndPoint(System.Net.IPAddress.Any, GetUnassignedPortNumber(socket.ProtocolType, false));
			else
			{
				System.Net.IPEndPoint lep = (System.Net.IPEndPoint)socket.LocalEndPoint;
				// Port 0 means not yet assigned; an ephemeral port replaces it in place.
				if(lep.Port == 0) lep.Port = GetUnassignedPortNumber(socket.ProtocolType, false);
			}
		}



		/// <summary>
		/// Check bind ability and registers this socket. (If succeed.)
		/// </summary>
		public bool CheckBind(NetSimSocket socket)
		{
			SocketCollection sockets;
			if(socket.ProtocolType == ProtocolType.Tcp)
				sockets = tcpSockets;
			else if(socket.ProtocolType == ProtocolType.Udp)
				sockets = udpSockets;
			else
				return false;
			

			System.Net.IPEndPoint lep = (System.Net.IPEndPoint)socket.LocalEndPoint;
			// A bind to a specific address is refused unless the address belongs to this node.
			if(!lep.Address.Equals(System.Net.IPAddress.Any) && !Node.IsLocalAddress(IPAddress.CreateAddress(lep.Address)))
				return false;


			// Locking the collection makes the port check and the assignment one step, so two
			// binds cannot take the same port.
			lock(sockets)
			{
				// find unused port number
				if(sockets.ContainsLocalPort((ushort)lep.Port, socket))
					return false;

				if(lep.Port == 0) lep.Port = GetUnassignedPortNumber(socket.ProtocolType, true);
				socket.SetLocalEndPoint(lep.Address, (ushort)lep.Port);
			}
			
			return true;
		}



		/// <summary>
		/// Send a connect request packet.
		/// </summary>
		/// <remarks>If no local address is specified by the application, TCP packets are sent with all local addresses at ZERO value,
		///			however, UDP packets are sent with a source IP address of the network interface through which the datagram is routed out of the node.</remarks>
		public void Connect(NetSimSocket socket, System.Net.IPEndPoint remoteEP)
		{
			SocketDataPacket sdp = SocketDataPacket.CreatePacket(new byte[]{}, 0, 0, System.Net.Sockets.ProtocolType.Tcp);
			sdp.RemotePort = (ushort)remoteEP.Port;
			sdp.Options |= SocketDataPacket.TransferOptions.Connect;

			CheckLocalEndPoint(socket);
			sdp.LocalPort = (ushort)((System.Net.IPEndPoint)socket.LocalEndPoint).Port;


			socket.SetRemoteEndPoint(remoteEP.Address, (ushort)remoteEP.Port);
			PacketInfo pInfo = new PacketInfo(sdp);
			pInfo.Socket = socket;
			pInfo.RemoteAddress = IPAddress.CreateAddress(remoteEP.Address);

			Node.NewPacketToSend(ID, pInfo);
		}



		/// <summary>
		/// Closes the socket. Removes it after a while - protection against straggling packets.
		/// </summary>
		public void Close(NetSimSocket socket)
		{
			// Removal runs on a pool thread so Close returns without waiting.
			ThreadPool.QueueUserWorkItem(new WaitCallback(SocketTimeoutRemove), socket);
		}



		/// <summary>
		/// Waits for a while - for the case that some packets are still underway - and then removes the socket.
		/// </summary>
		private void SocketTimeoutRemove(object obj)
		{
			// The socket stays registered so that late packets still find it rather than being
			// dropped as unmatched.
			Thread.Sleep(30000);		// 30 s = 2MSL for TCP, more than 2 x 8 s timeout for UDP

			// remove the socket from socket container
			NetSimSocket socket = (NetSimSocket)obj;
			SocketCollection sockets;
			if(socket.ProtocolType == ProtocolType.Tcp)
				sockets = tcpSockets;
			else if(socket.ProtocolType == ProtocolType.Udp)
				sockets = udpSockets;
			else
			{	// should not happen
				Debug.Fail("NetSimSocket has protocol type other than Tcp or Udp");
				return;
			}
			sockets.Remove(socket);
		}



		/// <summary>
		/// Registers new socket with this SocketModule.
		/// </summary>
		/// <remarks>Check bind ability before using this method (via CheckBind() method).</remarks>
		/// <param name='socket'>Socket to be registered.</param>
		public void RegisterNewSocket(NetSimSocket socket)
		{
			switch(socket.ProtocolType)
			{
				case ProtocolType.Tcp:	tcpSockets.Insert(socket);	break;
				case ProtocolType.Udp:	udpSockets.Insert(socket);	break;
				default:
					throw new InvalidOperationException("SocketModule: Unsupported protocol type");
			}
		}



		/// <summary>
		/// Accept the connection.
		/// </summary>
		public void Accept(NetSimSocket socket)
		{
			System.Net.IPEndPoint remoteEP = (System.Net.IPEndPoint)socket.RemoteEndPoint;
			System.Net.IPEndPoint localEP = (System.Net.IPEndPoint)socket.LocalEndPoint;

			SocketDataPacket sdp = SocketDataPacket.CreatePacket(new byte[]{}, 0, socket.ProtocolType);
			sdp.RemotePort = (ushort)remoteEP.Port;
			sdp.LocalPort = (ushort)localEP.Port;
			sdp.Options = SocketDataPacket.TransferOptions.ConnectionAccepted;

			PacketInfo pInfo = new PacketInfo(sdp);
			pInfo.Socket = socket;
			pInfo.RemoteAddress = IPAddress.CreateAddress(remoteEP.Address);
			pInfo.ThisMachine = IPAddress.CreateAddress(localEP.Address);

			Node.NewPacketToSend(ID, pInfo);
		}
		
		/// <summary>
		/// Close sending end of the connection.
		/// </summary>
		public void ShutdownSend(NetSimSocket socket)
		{
			socket.CInfo.SendEnd = true;

			System.Net.IPEndPoint remoteEP = (System.Net.IPEndPoint)socket.RemoteEndPoint;
			System.Net.IPEndPoint localEP = (System.Net.IPEndPoint)socket.LocalEndPoint;
			
			// An unconnected socket only marks its send side closed, with no packet sent.
			if(remoteEP == null) return;
			
			SocketDataPacket sdp = SocketDataPacket.CreatePacket(new byte[]{}, 0, socket.ProtocolType);
			sdp.RemotePort = (ushort)remoteEP.Port;
			sdp.LocalPort = (ushort)localEP.Port;
			sdp.Options = SocketDataPacket.TransferOptions.EndOfData;

			PacketInfo pInfo = new PacketInfo(sdp);
			pInfo.Socket = socket;
			pInfo.RemoteAddress = IPAddress.CreateAddress(remoteEP.Address);
			pInfo.ThisMachine = IPAddress.CreateAddress(localEP.Address);

			Node.NewPacketToSend(ID, pInfo);
		}

		/// <summary>
		/// Close receiving end of the connection.
		/// </summary>
		public void ShutdownReceive(NetSimSocket socket)
		{
			socket.CInfo.ReceiveEnd = true;
		}




		/// <summary>
		/// Sends the produced data to the node.
		/// </summary>
		public int SendTo(NetSimSocket socket, byte[] buffer, int offset, int size, SocketFlags socketFlags, System.Net.IPEndPoint remoteEP)
		{
			// generate corresponding packet
			SocketDataPacket sdp = SocketDataPacket.CreatePacket(buffer, offset, size, socket.ProtocolType);
			sdp.RemotePort = (ushort)remoteEP.Port;
			if((socketFlags & SocketFlags.OutOfBand) != 0) sdp.Options |= SocketDataPacket.TransferOptions.OutOfBandData;

			CheckLocalEndPoint(socket);
			sdp.LocalPort = (ushort)((System.Net.IPEndPoint)socket.LocalEndPoint).Port;



			PacketInfo pInfo = new PacketInfo(sdp);
			pInfo.Socket = socket;
			pInfo.RemoteAddress = IPAddress.CreateAddress(remoteEP.Address);
			System.Net.IPEndPoint lep = (System.Net.IPEndPoint)socket.LocalEndPoint;
			// A socket bound to Any leaves ThisMachine unset, so routing picks the source address.
			if(lep.Address != null && !lep.Address.Equals(System.Net.IPAddress.Any)) pInfo.ThisMachine = IPAddress.CreateAddress(lep.Address);


			Node.NewPacketToSend(ID, pInfo);

			// Returns the full size; the data is only queued to the node here.
			return size;					// always transferred all data
		}
	}
}
