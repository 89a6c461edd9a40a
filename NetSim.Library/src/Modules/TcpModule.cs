namespace NetSim.Library.Modules
{
	using System;
	using System.Diagnostics;
	using System.Net.Sockets;
	using System.Threading;
	using NetSim.Library;
	using NetSim.Core;

	/// <summary>
	/// TCP protocol module.
	/// </summary>
	public class TcpModule: Module
	{
		#region Private attributes and constants
		/// <summary>
		/// Value is in 100 ns ticks: 20,000,000 ticks = 2 s.
		/// </summary>
		const long RetransmissionDelay = 20000000; // 2 seconds
		/// <summary>
		/// Passed to SentPackets.Add with each remembered packet as its count.
		/// </summary>
		const int RetransmissionCount = 2;			// after this count, the sending is considered failed and connection closed

		#endregion

		#region Utility properties

		SocketModule sockModule;

		/// <summary>
		/// Get related SocketModule.
		/// </summary>
		protected SocketModule SockModule
		{
			get
			{
				if (sockModule != null)
					return sockModule;

				// Looked up lazily on first use and cached; a node without the socket module fails
				// here with InitializationException.
				sockModule = (SocketModule)Node.GetModule(SocketModule.StdModuleName);	// get to the socket module
				if (sockModule == null)
					throw new InitializationException(String.Format("TcpModule requires SocketModule which is not present at node '{0}'",Node.Name));

				return sockModule;
			}
		}

		/// <summary>
		/// Window size.
		/// </summary>
		protected ushort WindowSize = 65535;
		#endregion

		#region Constructors
		/// <summary>
		/// Construct the module.
		/// </summary>
		public TcpModule()
		{
		}
		#endregion

		#region Protocol module body

		/// <summary>
		/// When packet is received, pass it to socket it belongs to (packet is not removed from PacketInfo as a protocol module).
		/// </summary>
		/// <param name="pInfo">Information about the packet.</param>
		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			TcpPacket tcpPacket = pInfo.Packet as TcpPacket;
			if (tcpPacket == null)
				return;

			IPAddress remoteAddr = pInfo.RemoteAddress as IPAddress;
			IPAddress localAddr = pInfo.ThisMachine as IPAddress;

			// Without both addresses no socket lookup is possible, so the packet is only reported
			// and left in pInfo.
			if (remoteAddr == null || localAddr == null)
				Core.Simulator.GetInstance().Events.Notice(String.Format("TcpModule at node '{0}' received packet with no IP addresses set: Probably malformed packet - Missing IPModule at some neighbour node?",
					Node.Name));
			else
			{
				// Find the matching socket
				NetSimSocket socket = SockModule.FindSocket(ProtocolType.Tcp, remoteAddr, tcpPacket.SourcePort, localAddr, tcpPacket.DestinationPort);
				// No socket for these endpoints: answer with RST (unless it is one) and drop the packet.
				if (socket == null)
					this.HandleClosedSocket(ref pInfo, tcpPacket);		// closed socket, let's send info that the socket is closed
				else
					ReceivePacketInternal(ref pInfo, tcpPacket, socket);
			}
		}
		private void ReceivePacketInternal(ref PacketInfo pInfo, TcpPacket packet, NetSimSocket socket)
		{
			// notifyConnection chooses the packet sent back: 0 none, 1 RST, 2 SYN+ACK, 3 plain
			// ACK, 4 FIN. notifyData chooses what goes up: -1 drop, 0 nothing, 1 connect, 2 remote
			// close begun, 3 disconnect.
			Debug.Assert(socket != null && pInfo != null && packet != null);

			// Two primitives causes that the packet will not be passed to the parent:
			int notifyConnection = 0,				// array index into Notifications array (-1 means the notification will not be passed)
				notifyData = 0;							// array index into Notifications array (-1 means the notification will not be passed)


			#region Transition table
			// signal:				Initiate connection request (SIG_ICR)
			// Our action:			Send Connect request (SNT_SCR) to remote node indicate will be connected (ACT_WBC)
			// State code:			Sent connection request (SC_SCR)
			ConnectionInfo.State curState;

			// State changes and window updates happen under this lock; the replies are built after
			// it is released, from the decisions recorded here.
			lock (socket.CInfo)		// only one thread at one time should process connection info
			{
				// RST is checked before the state switch so it resets the connection in every
				// state.
				if ((packet.Bits & TcpPacket.CodeBits.RST) != 0)
				{	// RST bit force a connection initiated transition
					notifyData = 3;
					socket.CInfo.CurrentState = ConnectionInfo.State.Closed;
				}
				else  switch (socket.CInfo.CurrentState)
				{
				// while in nothing, SYN flag together with ACK is something the machine should complain about
				case ConnectionInfo.State.Closed:		// while waiting for connection response
					notifyConnection = 1;
					notifyData = -1;
					break;

				// while waiting for connection, SYN togeher with ACK is the correct response.
				case ConnectionInfo.State.Listen:		// waiting for connection respose
					// A bare SYN is a new connection request passed up to the socket as Connect.
					if (packet.SynBitOnly)
						notifyData = 1;			// connection attempt
					else
					{	// no SYN + ACK - ignore
						notifyConnection = 1;
						notifyData = -1;
					}
					break;

				// while waiting for ACK to connect packet is correct, while waiting for connect with SYN we got SYN - connect each other, no ACK - error
				// FIN is an error
				case ConnectionInfo.State.SynRecvd:	// waiting for connection ack respose
					if ((packet.Bits & TcpPacket.CodeBits.RST) != 0)		// if one sent RST, throw out the socket
						notifyData = -1;
					else if ((packet.Bits & TcpPacket.CodeBits.FIN) != 0)	// close while waiting for connection
					{
						notifyConnection = 1;
						notifyData = -1;
						socket.CInfo.CurrentState = ConnectionInfo.State.Closed;
					}
					else if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)		// waiting for ack, got ACK
					{	// ACK bit should coincide with the outgoing SYN bit and we should now transport to the send state
						// Our SYN consumed one sequence number, so a valid ACK is exactly
						// OutWindowStart + 1.
						if (socket.CInfo.OutWindowStart + 1 != packet.AckNumber)
						{	// Invalid ACK bit
							notifyConnection = 1;
							notifyData = -1;
							socket.CInfo.CurrentState = ConnectionInfo.State.Closed;
						}
						else
						{
							socket.CInfo.OutWindowStart++;		// update the offset to allow sending data
							socket.CInfo.CurrentState = ConnectionInfo.State.Established;	// now we are sending
						}
					}	// !CS_R_ACK + ACK;
					// !ACK && !SYN can be ignored
					break;

				// Waiting for SYN + ACK
				case ConnectionInfo.State.SynSent:	// waiting for connection ack respose, former FIN received
					if ((packet.Bits & TcpPacket.CodeBits.FIN) != 0)		// we got FIN, we cannot become connected since no more data can come
					{
						notifyConnection = 1;
						notifyData = -1;
						socket.CInfo.CurrentState = ConnectionInfo.State.Closed;
					}
					else if ((packet.Bits & TcpPacket.CodeBits.SYN) != 0)	// we got SYN - send ACK (unless this is SYN+ACK, then we jst synchronize the numbers and set the send state
					{
						if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)
						{	// ACK bit should coincide with the outgoing SYN bit and we should now transport to the connected state
							uint nextSeqNumber = socket.CInfo.OutWindowStart + 1;
							if (packet.AckNumber != nextSeqNumber)
							{	// Invalid ACK bit
								notifyConnection = 1;
								notifyData = -1;
								socket.CInfo.CurrentState = ConnectionInfo.State.Closed;
							}
							else
							{
								socket.CInfo.OutWindowStart = nextSeqNumber;		// update the offset to allow sending data
								// The remote SYN takes one sequence number, so the first expected
								// data byte is its SeqNumber + 1; e.g. SeqNumber 1000 gives
								// InWindowStart 1001.
								socket.CInfo.InWindowStart = packet.SeqNumber + 1;	// SYN increments seq. number by one
								socket.CInfo.OutWindowLen = packet.Window;		// set maximal window size of the remote
								notifyConnection = 3;
								socket.CInfo.CurrentState = ConnectionInfo.State.Established;	// now we are sending
							}
						}
						else
						{	// no ACK in packet, we must acknowledge the SYN with ACK
							socket.CInfo.InWindowStart = packet.SeqNumber + 1;	// SYN increments sequence number by one
							socket.CInfo.OutWindowLen = packet.Window;
							notifyConnection = 2;
							socket.CInfo.CurrentState = ConnectionInfo.State.SynSent;
						}
					}
					else
					{
						notifyConnection = 1;
						notifyData = -1;
						socket.CInfo.CurrentState = ConnectionInfo.State.Closed;		
					}
					break;

				// connected
				case ConnectionInfo.State.Established:		// sending data
					// SeqNumCompare is used so the start only moves forward, also across
					// sequence-number wraparound.
					if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0) // update the offset
						if (PacketReorder.SeqNumCompare(packet.AckNumber, socket.CInfo.OutWindowStart) > 0)
							socket.CInfo.OutWindowStart = packet.AckNumber;

					if ((packet.Bits & TcpPacket.CodeBits.FIN) != 0)
					{
						notifyData = 2;
						socket.CInfo.CurrentState = ConnectionInfo.State.CloseWait;
					}
					break;

				// received FIN, +ACK
				case ConnectionInfo.State.CloseWait:		// FIN - received, ACK - nothing else to send, waiting for close()
					if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)
						// only an ACK of all the data still unacknowledged ends it: an older segment (data
						// or a late ACK) that the FIN overtook acknowledges nothing new
						if (packet.AckNumber == socket.CInfo.OutNewDataSeqNum(0) && packet.AckNumber != socket.CInfo.OutWindowStart)
						{	// data fully sent and acknowledged
							notifyData = 3;		// disconnect 
							socket.CInfo.CurrentState = ConnectionInfo.State.Closed;
						}
					// anything else ignore
					break;

				// while waiting for FIN+ACK 
				case ConnectionInfo.State.FinWait1:		// waiting for FIN
					if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0) // update the offset
						if (PacketReorder.SeqNumCompare(packet.AckNumber, socket.CInfo.OutWindowStart) > 0)
							socket.CInfo.OutWindowStart = packet.AckNumber;

					if ((packet.Bits & TcpPacket.CodeBits.FIN) != 0)
						if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)
						{	// acknowledge both SYN and ACK
							notifyConnection = 3;
							notifyData = 3;
							socket.CInfo.CurrentState = ConnectionInfo.State.LastAck;	// we have sent FIN and received ACK+FIN
						}
						else
						{	// we need just FIN from the remote site
							notifyConnection = 3;
							notifyData = 3;
							socket.CInfo.CurrentState = ConnectionInfo.State.Closing;	// we are waiting for ACK
						}
					else if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)	// if we got FIN, no ACK needed
						if (packet.AckNumber == socket.CInfo.OutWindowStart)
							socket.CInfo.CurrentState = ConnectionInfo.State.FinWait2;	// we need just ACK
					break;

				// waiting for ACK
				case ConnectionInfo.State.FinWait2:		// waiting for ACK
					if ((packet.Bits & TcpPacket.CodeBits.FIN) != 0) // waiting for ACK, got FIN
						if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)
						{	// we got both ACK and FIN, all done
							notifyConnection = 3;
							notifyData = 3;
							socket.CInfo.CurrentState = ConnectionInfo.State.TimedWait;
						}
						else
						{	// FIN without number we waited for - error, confirm disconnection
							notifyConnection = 3;
							notifyData = 3;
							socket.CInfo.CurrentState = ConnectionInfo.State.TimedWait;
						}
					break;

				// got FIN+ACK while waiting for FIN
				case ConnectionInfo.State.LastAck:		// got FIN+ACK while waiting for FIN
					if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0) // update the offset
						if (PacketReorder.SeqNumCompare(packet.AckNumber, socket.CInfo.OutWindowStart) > 0)
							socket.CInfo.OutWindowStart = packet.AckNumber;
					if ((packet.Bits & TcpPacket.CodeBits.FIN) != 0)
						if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)
						{	// we got both ACK and FIN, all done
							notifyConnection = 3;
							notifyData = 3;
							socket.CInfo.CurrentState = ConnectionInfo.State.TimedWait;
						}
						else
						{	// unexpected packet - send ACK and wait for the ACK packet we shoould receive
							notifyConnection = 3;
							notifyData = 3;
							socket.CInfo.CurrentState = ConnectionInfo.State.Closing;	// we are waiting for ACK
						}
					else if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)	// if we got FIN + ACK we are done
							socket.CInfo.CurrentState = ConnectionInfo.State.TimedWait;
					break;

				// waiting for ACK of FIN we wait only once
				case ConnectionInfo.State.Closing:		// got FIN while waiting for FIN
					if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0) // update the offset
						if (PacketReorder.SeqNumCompare(packet.AckNumber, socket.CInfo.OutWindowStart) > 0)
							socket.CInfo.OutWindowStart = packet.AckNumber;
					if ((packet.Bits & TcpPacket.CodeBits.ACK) != 0)
						if (packet.AckNumber == socket.CInfo.OutWindowStart)
							socket.CInfo.CurrentState = ConnectionInfo.State.TimedWait;
					break;

				// connection completely closed.
				case ConnectionInfo.State.TimedWait:
					notifyConnection = -1;
					notifyData = -1;
					break;				
				}
				// Captured under the lock so the data phase sees the state this packet produced,
				// not a later one from another thread.
				curState = socket.CInfo.CurrentState;
			}	// ConnectionInfo synchronized
			#endregion

			// Action phase: Send packets changing the position in state guide
			bool resendOrDoneMsg = false;
			switch (notifyConnection)
			{
				case 0: // nothing should be done
					break;
				case 1: // send reset
					// The RST carries our current sequence number without consuming any (length
					// 0).
					TcpPacket resetPkt = new TcpPacket(packet.DestinationPort, packet.SourcePort, socket.CInfo.OutNewDataSeqNum(0), 0,
						TcpPacket.CodeBits.RST, socket.CInfo.InWindowLen, 0);
					PacketInfo resetPInfo = new PacketInfo(resetPkt);
					resetPInfo.RemoteAddress = pInfo.RemoteAddress;
					resetPInfo.ThisMachine = pInfo.ThisMachine;
					resetPInfo.Socket = socket;
					Node.NewPacketToSend(this.ID, resetPInfo);
					break;
				case 2: //send ACK
					// The reply uses OutNewDataSeqNum(1) because the SYN it carries takes one
					// sequence number.
					TcpPacket ackPkt = new TcpPacket(packet.DestinationPort, packet.SourcePort, socket.CInfo.OutNewDataSeqNum(1), socket.CInfo.InWindowStart,
						TcpPacket.CodeBits.SYN | TcpPacket.CodeBits.ACK, socket.CInfo.InWindowLen, 0);
					PacketInfo ackPInfo = new PacketInfo(ackPkt);
					ackPInfo.RemoteAddress = pInfo.RemoteAddress;
					ackPInfo.ThisMachine = pInfo.ThisMachine;
					ackPInfo.Socket = socket;
					Node.NewPacketToSend(this.ID, ackPInfo);
					break;
				case 3: // we need to retransmit this packet or this packet was last packet in current state - done
					resendOrDoneMsg = true;
					break;
				case 4: // send FIN
					TcpPacket finPkt = new TcpPacket(packet.DestinationPort, packet.SourcePort, socket.CInfo.OutNewDataSeqNum(1), 0,
						TcpPacket.CodeBits.FIN, socket.CInfo.InWindowLen, 0);
					PacketInfo finPInfo = new PacketInfo(finPkt);
					finPInfo.RemoteAddress = pInfo.RemoteAddress;
					finPInfo.ThisMachine = pInfo.ThisMachine;
					finPInfo.Socket = socket;
					Node.NewPacketToSend(this.ID, finPInfo);
					break;
			}

			// Now we process the packet here
			// Data here:
			SocketDataPacket.TransferOptions options = SocketDataPacket.TransferOptions.None;
			switch (notifyData)
			{
				case -1:
					pInfo = null;		// remove the packet
					break;
				case 0: // nothing - ignore
					break;
				case 1: // connect request
					// signal:				Connect accepted (SIG_C_ACC)
					// Sent also:			Connection response (SNT_CR)
					options |= SocketDataPacket.TransferOptions.Connect;
					break;
				case 2: // user initiated shutdown
					// signal:				close (SIG_SHUT_US)
					// Action:				Shut down the socket (ACT_SHUT_SOCK)	
					break;
				case 3: // remote initiated shutdown
					// signal:				close (SIG_SHUT_RE)
					// Action:				Shut down the socket (ACT_SHUT_SOCK)	
					options |= SocketDataPacket.TransferOptions.Disconnect;
					break;
			}

			// Sending acknowledgement if no error happend
			if (pInfo == null)
			{
				if (resendOrDoneMsg)
					this.AckData(socket, packet, pInfo);
			}
			else
			{	// Append the packet to all in order and if some data are available, pass them to the higher layer
				
				// we have to pass the transfer option to the socketdatapacket we use for sending data to the parent
				// we do this by datapacket and pInfo directly

				DataPacket dataPkt = (packet.HigherLayerPacket as DataPacket);
				if (dataPkt == null && (packet.Bits & TcpPacket.CodeBits.FIN) != 0)	// a FIN built in memory carries no data packet
					dataPkt = DataPacket.CreatePacket(new byte[0], 0);
				SocketDataPacket sockPacket = null;		// packet we will pass to socket
				if (dataPkt != null)
				{	// got some data
					bool ackNow = false;
					lock (socket.CInfo)
					{
						// try to store the data, if more than one block is ready, just get one out - must wait for other packets to come
						bool eod;
						Byte[] readyData;

						// In these states out-of-order segments are not buffered; only in-order
						// data is delivered and the sender must retransmit the rest.
						bool doNotBuffer = curState == ConnectionInfo.State.Established || curState == ConnectionInfo.State.CloseWait;	// out of order data would not fit in window, wait for retransmitt
						socket.CInfo.InOutOfOrderPackets.Add(packet.SeqNumber, dataPkt.Data, socket.CInfo.InWindowStart,
							!doNotBuffer, notifyData == 2 || notifyData == 3, out readyData, out eod);
						if (readyData != null && readyData.Length > 0)
						{
							socket.CInfo.InWindowMove((uint)readyData.Length);
							ackNow = true;
						}
						if (eod)
						{
							options |= SocketDataPacket.TransferOptions.EndOfData;
							// The end of the remote stream consumes one sequence number, so the
							// window moves one beyond the data.
							socket.CInfo.InWindowMove(1);	// remote-site file ends by sending SYN, count this
							ackNow = true;
						}
						if (ackNow)
							resendOrDoneMsg = true;		// Ack now

						if (readyData != null)
							sockPacket = SocketDataPacket.CreatePacket(readyData, 0, System.Net.Sockets.ProtocolType.Tcp);		// create packet to send to parent, we do have some data
					}
				}
				// The ACK goes out before the data is handed up, so it reflects the window just
				// advanced.
				if (resendOrDoneMsg)
					this.AckData(socket, packet, pInfo);

				// A packet with neither data nor options is consumed here and never reaches the
				// socket.
				if (sockPacket != null || options != 0)
				{	// if we have some data or some option, send it towards socket
					if (sockPacket == null)
						sockPacket = SocketDataPacket.CreatePacket(new byte[0], 0, System.Net.Sockets.ProtocolType.Tcp);	// create packet to send to parent, no data
					sockPacket.Options = options;
					sockPacket.LocalPort = packet.DestinationPort;
					sockPacket.RemotePort = packet.SourcePort;
					// The TCP packet is kept under the socket packet so its ports and flags stay
					// reachable by the layer above.
					sockPacket.HigherLayerPacket = packet;
					pInfo.Packet = sockPacket;
					pInfo.Socket = socket;
				}
				else
					pInfo = null;
			}
		}

		/// <summary>
		/// Acknowledge data to TCP sender.
		/// </summary>
		/// <param name="socket">Socket.</param>
		/// <param name="packet">TCP packet to acknowledge.</param>
		/// <param name="pInfo">Packet info cunair with the packet.</param>
		private void AckData(NetSimSocket socket, TcpPacket packet, PacketInfo pInfo)
		{
			// Change last received packet and generate new packet for sending
			TcpPacket pkt = new TcpPacket(packet.DestinationPort, packet.SourcePort, socket.CInfo.OutNewDataSeqNum(0), socket.CInfo.InWindowStart,
				TcpPacket.CodeBits.ACK, socket.CInfo.InWindowLen, 0);
			PacketInfo info = new PacketInfo(pkt);
			info.RemoteAddress = pInfo.RemoteAddress;
			info.ThisMachine = pInfo.ThisMachine;
			info.Socket = socket;

			Node.NewPacketToSend(this.ID, info);
		}

		/// <summary>
		/// Handle the packet that attempted to use closed socket.
		/// </summary>
		/// <param name="pInfo">Information about the received and to-be-sent packet.</param>
		/// <param name="packet">The packet that attempted to complete a connection.</param>
		protected void HandleClosedSocket(ref PacketInfo pInfo, TcpPacket packet)
		{
			if ((packet.Bits & TcpPacket.CodeBits.RST) != 0)
			{	// an RST is dropped unanswered, else two nodes without the socket reset each other endlessly
				pInfo = null;
				return;
			}
			// Change last received packet and generate new packet for sending
			TcpPacket pkt = new TcpPacket(packet.DestinationPort, packet.SourcePort, 0, 0, TcpPacket.CodeBits.RST, 0, 0);
			PacketInfo info = new PacketInfo(pkt);
			info.RemoteAddress = pInfo.RemoteAddress;
			info.ThisMachine = pInfo.ThisMachine;
			// pInfo is cleared so the incoming packet goes no further; only the RST is sent.
			pInfo = null;

			Node.NewPacketToSend(this.ID, info);
		}

		/// <summary>
		/// Prepare packet for sending - match the packet we have to send with the transition action.
		/// </summary>
		/// <param name="pInfo">Packet to send. If the packet was sent, this is set to null. If an error occured, the error code is returned.</param>
		public override void SendPacket(ref PacketInfo pInfo)
		{
			SocketDataPacket sdp = pInfo.Packet as SocketDataPacket;
			if (sdp == null || sdp.Protocol != ProtocolType.Tcp)
				return;

			Debug.Assert(pInfo.Socket != null);
			// Control flags (connect, accept, end of data) are sent first as their own packets, so
			// they take sequence numbers before any data in the same request.
			SendPacketNoData(pInfo, sdp, pInfo.Socket);
			if (sdp.Data.Length > 0)
			{	// there is some data we should pass to the remote computer
				DataPacket dataPacket;
				TcpPacket tcpPkt;

				lock (pInfo.Socket.CInfo)
				{
					dataPacket = DataPacket.CreatePacket(sdp.Data, 0);	// something can go wrong here
					if (dataPacket != null)
					{	// send data

						// Sequence numbers are reserved for the payload length while holding the
						// lock, so concurrent sends never overlap ranges.
						tcpPkt = new TcpPacket(sdp.LocalPort, sdp.RemotePort, pInfo.Socket.CInfo.OutNewDataSeqNum((uint)dataPacket.Data.Length),
							pInfo.Socket.CInfo.InWindowStart, TcpPacket.CodeBits.ACK, pInfo.Socket.CInfo.InWindowLen, 0);
						tcpPkt.HigherLayerPacket = dataPacket;

						pInfo.Packet = tcpPkt;
						RememberForRetransmission(pInfo);
					}
					else
						pInfo = null;
				}
			}
			else
				pInfo = null;
		}

		private void SendPacketNoData(PacketInfo pInfo, SocketDataPacket sdp, NetSimSocket socket)
		{
			if ((sdp.Options & SocketDataPacket.TransferOptions.ConnectionAccepted) != 0)
			{	// send SYN+ACK to other node
				TcpPacket tcpPkt = new TcpPacket(sdp.LocalPort, sdp.RemotePort, socket.CInfo.OutNewDataSeqNum(1), socket.CInfo.InWindowStart,
					TcpPacket.CodeBits.SYN | TcpPacket.CodeBits.ACK, socket.CInfo.InWindowLen, 0);
				PacketInfo tcpInfo = new PacketInfo(tcpPkt);
				tcpInfo.RemoteAddress = pInfo.RemoteAddress;
				tcpInfo.ThisMachine = pInfo.ThisMachine;
				tcpInfo.Socket = pInfo.Socket;

				// State is set before sending, so a fast reply is matched against the new state.
				lock (socket.CInfo)		// state changes take the lock that received packets take
					socket.CInfo.CurrentState = ConnectionInfo.State.SynRecvd;
				RememberForRetransmission(tcpInfo);
				Node.NewPacketToSend(this.ID, tcpInfo);
			}
			else if ((sdp.Options & SocketDataPacket.TransferOptions.EndOfData) != 0)
			{
				// as opposed to standard protocol we cannot expect that FIN and ACK will be both in one packet.
				TcpPacket tcpPkt = new TcpPacket(sdp.LocalPort, sdp.RemotePort, socket.CInfo.OutNewDataSeqNum(1), socket.CInfo.InWindowStart,
					TcpPacket.CodeBits.ACK | TcpPacket.CodeBits.FIN, socket.CInfo.InWindowLen, 0);
				PacketInfo tcpInfo = new PacketInfo(tcpPkt);
				tcpInfo.RemoteAddress = pInfo.RemoteAddress;
				tcpInfo.ThisMachine = pInfo.ThisMachine;
				tcpInfo.Socket = pInfo.Socket;

				lock (socket.CInfo)		// state changes take the lock that received packets take
					socket.CInfo.CurrentState = ConnectionInfo.State.FinWait1;
				RememberForRetransmission(tcpInfo);
				Node.NewPacketToSend(this.ID, tcpInfo);
			}
			else if ((sdp.Options & SocketDataPacket.TransferOptions.Connect) != 0)
			{	// send SYN to the other node
				TcpPacket tcpPkt = new TcpPacket(sdp.LocalPort, sdp.RemotePort, socket.CInfo.OutNewDataSeqNum(1), socket.CInfo.InWindowStart,
					TcpPacket.CodeBits.SYN, socket.CInfo.InWindowLen, 0);
				PacketInfo tcpInfo = new PacketInfo(tcpPkt);
				tcpInfo.RemoteAddress = pInfo.RemoteAddress;
				tcpInfo.ThisMachine = pInfo.ThisMachine;
				tcpInfo.Socket = pInfo.Socket;

				lock (socket.CInfo)		// state changes take the lock that received packets take
					socket.CInfo.CurrentState = ConnectionInfo.State.SynSent;
				RememberForRetransmission(tcpInfo);
				Node.NewPacketToSend(this.ID, tcpInfo);
			}
		}

		/// <summary>
		/// Remember the packet to be able to send it again if the other host doesn't confirm the reception.
		/// </summary>
		/// <param name="pInfo">Packet to remember.</param>
		void RememberForRetransmission(PacketInfo pInfo)
		{
			// Clone the packet - including all higher-layer ones to be able to look for them when restoring from lost packets
			PacketInfo info = (PacketInfo)pInfo.Clone();
			TcpPacket tcpPkt = (TcpPacket) pInfo.Packet;
			int numSent = 0;
			if (tcpPkt.HigherLayerPacket != null)
				numSent = tcpPkt.HigherLayerPacket.GetBytesCount();
			// Control packets without payload still consume one sequence number; e.g. a SYN at
			// SeqNumber 500 is stored with end 501.
			if (numSent == 0)
				numSent = 1;

			info.Socket.CInfo.SentPackets.Add(info, PacketReorder.SeqNumIncrement(tcpPkt.SeqNumber, (uint)numSent), RetransmissionCount);
			// Every remembered packet schedules its own check after RetransmissionDelay.
			ManagedThreadPool.QueueUserWorkItem(new WaitCallback(this.CheckPacketsToResend), info.Socket, RetransmissionDelay);
		}

		/// <summary>
		/// Check whether there are packets to be sent again.
		/// </summary>
		/// <param name="state">State. Must be NetSimSocket*.</param>
		private void CheckPacketsToResend(object state)
		{
			NetSimSocket sock = (NetSimSocket) state;
			bool lastTry;
			// Only packets older than the delay are returned; unless it was the last try, another
			// check follows later.
			PacketInfo pinfo = sock.CInfo.SentPackets.GetOldPacket(RetransmissionDelay, out lastTry);
			if (pinfo == null)
				return;

			Node.NewPacketToSend(this.ID, pinfo);		// retransmit

			if (!lastTry)
				ManagedThreadPool.QueueUserWorkItem(new WaitCallback(this.CheckPacketsToResend), sock, RetransmissionDelay);
		}
		#endregion
	}
}
