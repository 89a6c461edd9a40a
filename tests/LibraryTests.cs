/*
 * Each network test configures the simulator singleton from samples/ethernet through Configure,
 * inside a body run by Isolated.Run. It then either hands packets straight to a node's modules
 * (Ping, FromRouterB, IPModule.ReceivePacket) or sends them through NetSimSocket. Results are
 * observed through a Probe module added on top of a node, through reflection into adapters, or
 * through socket reads wrapped in Within, so that a call that hangs fails the test instead of
 * blocking it. Eventually polls for results that appear on other threads. The routing table test
 * uses no network at all.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using NetSim.Core;
using NetSim.Ethernet;
using NetSim.Library;
using NetSim.Library.Modules;
using Xunit;
using IPAddress = NetSim.Library.IPAddress;
using Module = NetSim.Core.Module;

namespace NetSim.Tests
{
	/// <summary>
	/// Jobs 7 to 12 on the sample network samples/ethernet (each test configures a fresh simulator
	/// from it), and the rules they rest on.
	/// </summary>
	public class LibraryTests
	{
		/// <summary>Sits on top of a node's modules and keeps every packet that reaches it.</summary>
		private class Probe : Module
		{
			/// <summary>
			/// Synchronized because packets are added from the simulator's threads while the test
			/// thread reads the list.
			/// </summary>
			public readonly ArrayList Seen = ArrayList.Synchronized(new ArrayList());

			public static Probe On(Node node)
			{
				// The probe's Node is set before AddModule registers it with that node.
				Probe probe = new Probe();
				probe.Node = node;
				node.AddModule(probe);
				return probe;
			}

			/// <summary>
			/// Keeps the packet only; pInfo is left as it came.
			/// </summary>
			public override void ReceivePacket(ref PacketInfo pInfo) { Seen.Add(pInfo.Packet); }

			public IcmpPacket Icmp(IcmpPacket.MessageType type)
			{
				// Works on a snapshot, so packets arriving during the loop cannot disturb it.
				// Returns the first match in arrival order, or null when there is none.
				foreach (object p in Seen.ToArray())
					if (p is IcmpPacket && ((IcmpPacket)p).MsgType == type)
						return (IcmpPacket)p;
				return null;
			}
		}

		private static Simulator Configure()
		{
			Environment.CurrentDirectory = Paths.Sample("ethernet");
			Simulator.GetInstance().Configure("ethernet.xml");
			return Simulator.GetInstance();
		}

		private static bool Eventually(Func<bool> condition, int ms = 6000)
		{
			// Polls every 20 ms until the deadline. The last check after the loop catches a
			// condition that became true during the final sleep.
			for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(20))
				if (condition())
					return true;
			return condition();
		}

		private static void Ping(Node from, string to, IPAddress source = null, byte ttl = 0)
		{
			// An echo request with identifier 7 (checked in IcmpBody) and eight zero bytes of
			// data.
			Packet packet = new IcmpEchoPacket(IcmpPacket.MessageType.EchoRequest, 0, 7, 1, new byte[8]);
			if (ttl != 0)
			{	// a whole IPv4 packet with the TTL given
				// Total length is the 20-byte header plus the ICMP bytes. Identification 99 is
				// what IcmpBody finds in the quoted header, and protocol 1 is ICMP.
				IPv4Packet ip = new IPv4Packet(5, 0, (ushort)(20 + packet.GetBytesCount()), 99, IPv4Packet.Flags.None, 0, ttl, 1,
					(IPv4Address)source, (IPv4Address)IPAddress.Parse(to));
				ip.HigherLayerPacket = packet;
				packet = ip;
			}
			PacketInfo pInfo = new PacketInfo(packet);
			pInfo.RemoteAddress = IPAddress.Parse(to);
			// Handed to the node's Icmp module by its ID, as if that module had produced it. With
			// ttl 0 the packet is bare ICMP and gets no IP header here.
			from.NewPacketToSend(from.GetModule("Icmp").ID, pInfo);
		}

		private static RoutingTable.Entry Route(string router, string network)
		{
			// An exact lookup of the /24 entry for the network, not a longest-match search. It
			// gives null when the route is absent, which is what the RIP tests wait for.
			RoutingTable table = ((IPModule)Simulator.GetInstance().GetNode(router).GetModule("IP")).RoutingTable;
			return table.Get(IPAddress.Parse(network), IPAddress.Parse("255.255.255.0"));
		}

		private static void WaitForRip()
		{
			// Waits until each router has learned the network on the far side of the other.
			Assert.True(Eventually(() => Route("RouterA", "10.0.3.0") != null && Route("RouterB", "10.0.1.0") != null), "RIP learned no route");
		}

		private static NetworkAddress ArpLookup(Node node, string ip)
		{
			// ArpCache is a non-public property of the adapter, so it is read through reflection
			// from eth0.
			object cache = typeof(EthernetAdapter).GetProperty("ArpCache", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(node.GetAdapter("eth0"));
			return ((ArpCache)cache).GetHwAddress(IPAddress.Parse(ip), 1);
		}

		private static NetSimSocket Socket(string node, ProtocolType protocol)
		{
			// TCP gets a stream socket; every other protocol gets a datagram socket.
			return new NetSimSocket(AddressFamily.InterNetwork, protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram,
				protocol, Simulator.GetInstance().GetNode(node));
		}

		/// <summary>Runs a blocking call, failing the test if it has not returned in time.</summary>
		private static T Within<T>(Func<T> call, int ms = 8000)
		{
			T result = default(T);
			Exception error = null;
			// Exceptions are caught on the worker thread so that they can be rethrown on the test
			// thread.
			Thread thread = new Thread(() => { try { result = call(); } catch (Exception e) { error = e; } });
			// A background thread, so that a call still blocked after the timeout does not keep
			// the process alive.
			thread.IsBackground = true;
			thread.Start();
			// If the call is still running when the timeout expires, the test fails here and its
			// result is not read.
			Assert.True(thread.Join(ms), "a blocking call did not return");
			if (error != null)
				throw new Exception("the call failed", error);
			return result;
		}

		/// <summary>Receives until Receive returns 0.</summary>
		private static string ReceiveAll(NetSimSocket s)
		{
			return Within(() =>
			{
				StringBuilder text = new StringBuilder();
				byte[] buffer = new byte[2000];
				// A 0 from Receive ends the loop; for TCP this is the point where the peer's FIN
				// has been taken.
				for (int n; (n = s.Receive(buffer)) > 0; )
					text.Append(Encoding.ASCII.GetString(buffer, 0, n));
				return text.ToString();
			});
		}

		private static void Run(CrossAppDomainDelegate body)
		{
			Isolated.Run(body);
		}

		[Fact]
		public void EthernetResolvesAddressesAndSwitchesFrames() { Run(EthernetBody); }

		private static void EthernetBody()
		{
			Simulator sim = Configure();
			Probe routerA = Probe.On(sim.GetNode("RouterA")), hostC = Probe.On(sim.GetNode("HostC"));
			Ping(sim.GetNode("RouterA"), "10.0.1.10");
			Assert.True(Eventually(() => routerA.Icmp(IcmpPacket.MessageType.EchoReply) != null), "no echo reply");

			// each side learned the other's MAC address
			Assert.Equal(EthMacAddress.Parse("02:00:00:00:01:01"), ArpLookup(sim.GetNode("HostA"), "10.0.1.1"));
			Assert.Equal(EthMacAddress.Parse("02:00:00:00:01:0a"), ArpLookup(sim.GetNode("RouterA"), "10.0.1.10"));
			// the switch flooded the ARP request to HostC but not back to RouterA, then switched the echo to HostA's port only
			Assert.Contains(hostC.Seen.ToArray(), p => p is ArpPacket);
			Assert.DoesNotContain(routerA.Seen.ToArray(), p => p is ArpPacket && ((ArpPacket)p).Op == ArpPacket.Operation.ArpRequest);
			Assert.DoesNotContain(hostC.Seen.ToArray(), p => p is IcmpPacket);
		}

		[Fact]
		public void FramesAndPacketsRoundTripThroughBytes() { Run(BytesBody); }

		private static void BytesBody()
		{
			Simulator sim = Configure();
			UdpPacket udp = new UdpPacket(1000, 2000);
			udp.HigherLayerPacket = SocketDataPacket.CreatePacket(Encoding.ASCII.GetBytes("ping"), 0, ProtocolType.Udp);
			// Total length 32 is the 20-byte IPv4 header, the 8-byte UDP header and the 4 bytes of
			// "ping". Protocol 17 is UDP.
			IPv4Packet ip = new IPv4Packet(5, 0, 32, 1, IPv4Packet.Flags.None, 0, 64, 17, (IPv4Address)IPAddress.Parse("10.0.1.10"), (IPv4Address)IPAddress.Parse("10.0.3.10"));
			ip.HigherLayerPacket = udp;
			// EtherType 0x0800 marks IPv4. The frame is written to bytes and then parsed back
			// through the simulator's link-layer packet factory.
			EthFrame frame = new EthFrame(EthMacAddress.Parse("02:00:00:00:01:0a"), EthMacAddress.Parse("02:00:00:00:01:01"), 0x0800, ip);
			ByteArrayList bytes = new ByteArrayList(frame.GetBytesCount());
			frame.AppendBytes(bytes);

			EthFrame parsed = (EthFrame)sim.CreatePacket(Packet.PacketGroup.LinkLayer, 1, bytes.Bytes);
			Assert.Equal(EthMacAddress.Parse("02:00:00:00:01:01"), parsed.Destination);
			IPv4Packet parsedIp = (IPv4Packet)parsed.HigherLayerPacket;
			Assert.Equal(IPAddress.Parse("10.0.3.10"), parsedIp.DestinationIP);
			Assert.Equal(64, parsedIp.TimeToLive);
			UdpPacket parsedUdp = (UdpPacket)parsedIp.HigherLayerPacket;
			Assert.Equal(2000, parsedUdp.DestinationPort);
			Assert.Equal("ping", Encoding.ASCII.GetString(((DataPacket)parsedUdp.HigherLayerPacket).Data));

			// IPv6: 40-byte header, UDP 1000 -> 2000 carrying "ping"
			byte[] v6 = new byte[52];
			// Byte 0 holds version 6. Bytes 4–5 give the payload length, 12 (an 8-byte UDP header
			// plus 4 data bytes). Byte 6 is next header 17 (UDP) and byte 7 is hop limit 64. The
			// source address starts at byte 8 and the destination at byte 24.
			v6[0] = 0x60; v6[5] = 12; v6[6] = 17; v6[7] = 64;
			System.Net.IPAddress.Parse("2001:db8::1").GetAddressBytes().CopyTo(v6, 8);
			System.Net.IPAddress.Parse("2001:db8::2").GetAddressBytes().CopyTo(v6, 24);
			// UDP at offset 40: 0x03E8 is port 1000 and 0x07D0 is port 2000, followed by length
			// 12, a zero checksum and the data, for 52 bytes in all.
			new byte[] { 0x03, 0xE8, 0x07, 0xD0, 0, 12, 0, 0, (byte)'p', (byte)'i', (byte)'n', (byte)'g' }.CopyTo(v6, 40);
			IPv6Packet packet6 = (IPv6Packet)IPPacket.CreatePacket(v6, 0, v6.Length);
			Assert.Equal(6, packet6.Version);
			// 0x86DD is the EtherType for IPv6.
			Assert.Equal(0x86DD, packet6.Type);
			Assert.Equal(IPAddress.Parse("2001:db8::1"), packet6.SourceIP);
			Assert.Equal(IPAddress.Parse("2001:db8::2"), packet6.DestinationIP);
			Assert.Equal(2000, ((UdpPacket)packet6.HigherLayerPacket).DestinationPort);
			ByteArrayList written = new ByteArrayList(packet6.GetBytesCount());
			packet6.AppendBytes(written);
			// The UDP checksum sits at bytes 46–47 (offset 40 + 6). It is zeroed after this check
			// so that the rest must match the input byte for byte.
			Assert.NotEqual(0, written.Bytes[46] | written.Bytes[47]);	// the checksum is filled in
			written.Bytes[46] = written.Bytes[47] = 0;
			Assert.Equal(v6, written.Bytes);
		}

		[Fact]
		public void IPForwardsAcrossRoutersAndReassemblesALargeDatagram() { Run(ForwardingBody); }

		private static void ForwardingBody()
		{
			Simulator sim = Configure();
			sim.Start();
			WaitForRip();
			NetSimSocket receiver = Socket("HostB", ProtocolType.Udp);
			receiver.Bind(new IPEndPoint(System.Net.IPAddress.Any, 7000));
			// 4000 bytes of data plus the 8-byte UDP header is 4008 bytes. At 1480 bytes of
			// payload per 1500-byte frame, HostA sends fragments of 1480, 1480 and 1048 bytes, and
			// HostB must reassemble them.
			byte[] datagram = new byte[4000];	// the frames carry 1500 bytes
			new Random(1).NextBytes(datagram);
			Socket("HostA", ProtocolType.Udp).SendTo(datagram, new IPEndPoint(System.Net.IPAddress.Parse("10.0.3.10"), 7000));

			byte[] buffer = new byte[5000];
			EndPoint from = new IPEndPoint(System.Net.IPAddress.Any, 0);
			int length = Within(() => receiver.ReceiveFrom(buffer, ref from));
			Assert.Equal(datagram, new ArraySegment<byte>(buffer, 0, length));
			// The sender seen by the receiver is HostA's own address, not a router's.
			Assert.Equal("10.0.1.10", ((IPEndPoint)from).Address.ToString());

			// CoaxB's frames made to carry 1000 bytes: RouterB splits each fragment again, the middle one too
			typeof(EthernetAdapter).GetField("maxTransferUnit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sim.GetNode("RouterB").GetAdapter("eth1"), 1000);
			Socket("HostA", ProtocolType.Udp).SendTo(datagram, new IPEndPoint(System.Net.IPAddress.Parse("10.0.3.10"), 7000));
			length = Within(() => receiver.ReceiveFrom(buffer, ref from));
			Assert.Equal(datagram, new ArraySegment<byte>(buffer, 0, length));
			sim.Stop();
		}

		[Fact]
		public void IcmpAnswersEchoAndReportsUnreachableAndExpiredTtl() { Run(IcmpBody); }

		private static void IcmpBody()
		{
			Simulator sim = Configure();
			Node hostA = sim.GetNode("HostA");
			Probe probe = Probe.On(hostA);
			sim.Start();
			WaitForRip();
			// The three pings go out together; each answer is then waited for by its ICMP type.
			Ping(hostA, "10.0.3.10");		// three hops away
			Ping(hostA, "10.0.9.1");		// no route at RouterA
			Ping(hostA, "10.0.3.10", IPAddress.Parse("10.0.1.10"), 2);	// TTL runs out at RouterA
			Assert.True(Eventually(() => probe.Icmp(IcmpPacket.MessageType.EchoReply) != null), "no echo reply");
			Assert.True(Eventually(() => probe.Icmp(IcmpPacket.MessageType.DestinationUnreacheable) != null), "no unreachable");
			Assert.True(Eventually(() => probe.Icmp(IcmpPacket.MessageType.TimeToLiveExceeded) != null), "no time exceeded");
			Assert.Equal(7, ((IcmpEchoPacket)probe.Icmp(IcmpPacket.MessageType.EchoReply)).Identifier);
			// the time exceeded message, read back from its bytes, quotes the expired datagram's header
			IcmpPacket exceeded = probe.Icmp(IcmpPacket.MessageType.TimeToLiveExceeded);
			ByteArrayList bytes = new ByteArrayList(exceeded.GetBytesCount());
			exceeded.AppendBytes(bytes);
			// Type 1 in the transport group parses the bytes as ICMP. The data it carries is the
			// quoted part of the expired datagram, which is parsed again as an IPv4 header.
			Packet parsed = sim.CreatePacket(Packet.PacketGroup.TransportLayer, 1, bytes.Bytes);
			byte[] quoted = ((DataPacket)parsed.HigherLayerPacket).Data;
			IPv4Packet expired = IPv4Packet.CreatePacket(quoted, 0, quoted.Length);
			Assert.Equal(99, expired.Identification);
			Assert.Equal(IPAddress.Parse("10.0.3.10"), expired.DestinationIP);
			sim.Stop();
		}

		/// <summary>Connects a TCP socket on Web to one that HostB accepts on port 5000.</summary>
		private static NetSimSocket Connect(out NetSimSocket client)
		{
			NetSimSocket listener = Socket("HostB", ProtocolType.Tcp);
			listener.Bind(new IPEndPoint(System.Net.IPAddress.Any, 5000));
			// The listener must be listening before the Web node connects. Connect returns while
			// Accept is still to be called, so Accept runs under Within.
			listener.Listen(1);
			client = Socket("Web", ProtocolType.Tcp);
			client.Connect(new IPEndPoint(System.Net.IPAddress.Parse("10.0.3.10"), 5000));
			NetSimSocket server = Within(() => listener.Accept());
			return server;
		}

		[Fact]
		public void TcpConnectsTransfersBothWaysAndCloses() { Run(TcpBody); }

		private static void TcpBody()
		{
			Simulator sim = Configure();
			NetSimSocket client;
			NetSimSocket server = Connect(out client);
			Assert.Equal(ConnectionInfo.State.Established, client.CInfo.CurrentState);
			// The server side may reach Established later than the client, so its state is polled.
			Assert.True(Eventually(() => server.CInfo.CurrentState == ConnectionInfo.State.Established));

			client.Send(Encoding.ASCII.GetBytes("question"));
			byte[] buffer = new byte[100];
			Assert.Equal("question", Encoding.ASCII.GetString(buffer, 0, Within(() => server.Receive(buffer))));
			// an asynchronous send and receive without a callback, waited for in the End call
			Assert.Equal(4, client.EndSend(client.BeginSend(Encoding.ASCII.GetBytes("more"), 0, 4, SocketFlags.None, null, null)));
			Assert.Equal(4, Within(() => server.EndReceive(server.BeginReceive(buffer, 0, 100, SocketFlags.None, null, null))));
			server.Send(Encoding.ASCII.GetBytes("answer"));
			// A peek returns all 6 bytes of "answer" and leaves them queued, so ReceiveAll below
			// reads them again before it gets 0.
			Assert.Equal(6, Within(() => client.Receive(buffer, SocketFlags.Peek)));	// the peeked bytes stay for the next read
			server.Shutdown(SocketShutdown.Send);
			Assert.Equal("answer", ReceiveAll(client));		// then 0: the FIN was taken
			Assert.Equal(ConnectionInfo.State.CloseWait, client.CInfo.CurrentState);
			Assert.True(Eventually(() => server.CInfo.CurrentState == ConnectionInfo.State.FinWait2));
			client.Shutdown(SocketShutdown.Send);
			Assert.True(Eventually(() => server.CInfo.CurrentState == ConnectionInfo.State.TimedWait));
			Assert.True(Eventually(() => client.CInfo.CurrentState == ConnectionInfo.State.FinWait2));
		}

		[Fact]
		public void TcpResendsALostSegmentUntilItsLastTry() { Run(ResendBody); }

		private static void ResendBody()
		{
			Simulator sim = Configure();
			NetSimSocket client;
			NetSimSocket server = Connect(out client);

			// With CoaxB down, the segment and its first resend are lost. Once the link is up
			// again after 2.5 s, the data must arrive from a later resend within the 3 s that
			// Within allows.
			sim.EnableDisableLink("CoaxB", false);
			client.Send(Encoding.ASCII.GetBytes("late"));		// lost, and so is its first resend 2 s later
			Thread.Sleep(2500);
			sim.EnableDisableLink("CoaxB", true);
			byte[] buffer = new byte[10];
			Assert.Equal("late", Encoding.ASCII.GetString(buffer, 0, Within(() => server.Receive(buffer), 3000)));
		}

		/// <summary>Hands HostB a TCP segment from RouterB (10.0.3.1) as its IP module does; RouterB has no
		/// TCP module, so HostB's answers reach a Probe on RouterB.</summary>
		private static void FromRouterB(Node hostB, TcpPacket segment)
		{
			// The remote address and this machine's address are set the way HostB's IP module
			// would set them. Handing the packet to NewPacketToReceive with the IP module's ID
			// then delivers it upward as if IP had received it.
			PacketInfo pInfo = new PacketInfo(segment);
			pInfo.RemoteAddress = IPAddress.Parse("10.0.3.1");
			pInfo.ThisMachine = IPAddress.Parse("10.0.3.10");
			hostB.NewPacketToReceive(hostB.GetModule("IP").ID, pInfo);
		}

		private static TcpPacket[] Segments(Probe probe)
		{
			// HostB's answers in the order the probe on RouterB received them; the steps below
			// index into this list.
			return Array.ConvertAll(Array.FindAll(probe.Seen.ToArray(), p => p is TcpPacket), p => (TcpPacket)p);
		}

		[Fact]
		public void TcpAcknowledgesAFinSentAgainAfterBothEndsClosed() { Run(FinAgainBody); }

		private static void FinAgainBody()
		{
			Simulator sim = Configure();
			Node hostB = sim.GetNode("HostB");
			Probe routerB = Probe.On(sim.GetNode("RouterB"));
			NetSimSocket listener = Socket("HostB", ProtocolType.Tcp);
			listener.Bind(new IPEndPoint(System.Net.IPAddress.Any, 5000));
			listener.Listen(1);
			// A handshake done by hand: a SYN with sequence 100 draws a SYN+ACK, segment 0. The
			// ACK then uses sequence 101 and acknowledges that SYN+ACK's sequence number + 1.
			FromRouterB(hostB, new TcpPacket(4000, 5000, 100, 0, TcpPacket.CodeBits.SYN, 65535, 0));
			Assert.True(Eventually(() => Segments(routerB).Length == 1), "no SYN+ACK");
			FromRouterB(hostB, new TcpPacket(4000, 5000, 101, Segments(routerB)[0].SeqNumber + 1, TcpPacket.CodeBits.ACK, 65535, 0));
			NetSimSocket server = Within(() => listener.Accept());
			Assert.True(Eventually(() => server.CInfo.CurrentState == ConnectionInfo.State.Established));

			// both ends close at once: HostB's FIN and RouterB's FIN+ACK cross
			server.Shutdown(SocketShutdown.Send);
			Assert.True(Eventually(() => Segments(routerB).Length == 2), "no FIN");
			// Segment 1 is HostB's FIN. RouterB's FIN+ACK acknowledges it with its sequence number
			// + 1, which leaves HostB in LastAck once it has sent its ACK, segment 2.
			uint finAck = Segments(routerB)[1].SeqNumber + 1;
			FromRouterB(hostB, new TcpPacket(4000, 5000, 101, finAck, TcpPacket.CodeBits.FIN | TcpPacket.CodeBits.ACK, 65535, 0));
			Assert.True(Eventually(() => Segments(routerB).Length == 3), "the FIN was not acknowledged");
			Assert.Equal(ConnectionInfo.State.LastAck, server.CInfo.CurrentState);
			// that ACK is lost, so RouterB sends its FIN+ACK again: it is acknowledged again, with no SYN
			FromRouterB(hostB, new TcpPacket(4000, 5000, 101, finAck, TcpPacket.CodeBits.FIN | TcpPacket.CodeBits.ACK, 65535, 0));
			// The repeated FIN+ACK must draw a fourth segment carrying only the ACK bit, and HostB
			// moves to TimedWait.
			Assert.True(Eventually(() => Segments(routerB).Length == 4), "the FIN sent again was not answered");
			Assert.Equal(TcpPacket.CodeBits.ACK, Segments(routerB)[3].Bits);
			Assert.Equal(ConnectionInfo.State.TimedWait, server.CInfo.CurrentState);
		}

		[Fact]
		public void TcpAnswersASegmentForNoSocketWithAResetButNotAReset() { Run(NoSocketBody); }

		private static void NoSocketBody()
		{
			Simulator sim = Configure();
			Node hostB = sim.GetNode("HostB");
			Probe routerB = Probe.On(sim.GetNode("RouterB"));
			// HostB has no socket on port 5001: an RST stays unanswered (else the two would reset each other endlessly), an ACK gets an RST
			FromRouterB(hostB, new TcpPacket(4000, 5001, 100, 0, TcpPacket.CodeBits.RST, 0, 0));
			FromRouterB(hostB, new TcpPacket(4000, 5001, 100, 1, TcpPacket.CodeBits.ACK, 65535, 0));
			Assert.True(Eventually(() => Segments(routerB).Length > 0), "no RST for the ACK");
			// Waits so that an answer to the RST, which would arrive late, is in the list before
			// Single checks that only one segment came back.
			Thread.Sleep(500);
			Assert.Single(Segments(routerB));
			Assert.Equal(TcpPacket.CodeBits.RST, Segments(routerB)[0].Bits);
		}

		[Fact]
		public void RipLearnsTheOtherNetworkAndAgesItOut() { Run(RipBody); }

		private static void RipBody()
		{
			Simulator sim = Configure();
			sim.Start();
			WaitForRip();
			Assert.Equal(IPAddress.Parse("10.0.2.2"), Route("RouterA", "10.0.3.0").Gateway);
			Assert.Equal(IPAddress.Parse("10.0.2.1"), Route("RouterB", "10.0.1.0").Gateway);
			sim.EnableDisableLink("Backbone", false);		// no more updates: the learned routes expire (4 s)
			Assert.True(Eventually(() => Route("RouterA", "10.0.3.0") == null && Route("RouterB", "10.0.1.0") == null, 7000), "routes did not age out");
			Assert.NotNull(Route("RouterA", "10.0.1.0"));	// the configured ones stay
			sim.Stop();
		}

		[Fact]
		public void WebServerAnswersWithItsPageOrErrorPage() { Run(WebBody); }

		private static void WebBody()
		{
			Simulator sim = Configure();
			sim.Start();
			foreach (string path in new[] { "/index.html", "/missing.html" })
			{
				NetSimSocket client = Socket("HostB", ProtocolType.Tcp);
				client.Connect(new IPEndPoint(System.Net.IPAddress.Parse("10.0.3.80"), 80));
				client.Send(Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: web\r\n\r\n"));
				string page = ReceiveAll(client);
				Assert.Contains(path == "/index.html" ? "Served by SimpleWebServer" : "No such page", page);
				client.Close();
			}

			// a page with a character above 255 (the euro sign) is sent in UTF-8
			System.Xml.XmlDocument config = new System.Xml.XmlDocument();
			// XmlConfigure on the running application adds a page at /price.html. The euro sign,
			// U+20AC, takes three bytes in UTF-8, so the reply is decoded as UTF-8 rather than
			// ASCII.
			config.LoadXml("<SimpleWebServer><WebPage path=\"/price.html\">5 \u20AC</WebPage></SimpleWebServer>");
			((NetSim.Library.Applications.SimpleWebServer)sim.GetNode("Web").GetApplication("WebServer")).XmlConfigure(config);
			NetSimSocket buyer = Socket("HostB", ProtocolType.Tcp);
			buyer.Connect(new IPEndPoint(System.Net.IPAddress.Parse("10.0.3.80"), 80));
			buyer.Send(Encoding.ASCII.GetBytes("GET /price.html HTTP/1.1\r\nHost: web\r\n\r\n"));
			byte[] buffer = new byte[100];
			Assert.Equal("5 \u20AC", Encoding.UTF8.GetString(buffer, 0, Within(() => buyer.Receive(buffer))));
			buyer.Close();
			sim.Stop();
		}

		[Fact]
		public void RoutingTablePicksTheLongestMatchingPrefix()
		{
			RoutingTable table = new RoutingTable();
			RoutingTable.Entry any = new RoutingTable.Entry(IPAddress.Parse("0.0.0.0"), IPAddress.Parse("0.0.0.0"), IPAddress.Parse("10.0.0.1"), null);
			RoutingTable.Entry wide = new RoutingTable.Entry(IPAddress.Parse("10.1.0.0"), IPAddress.Parse("255.255.0.0"), null, "eth0");
			RoutingTable.Entry narrow = new RoutingTable.Entry(IPAddress.Parse("10.1.2.0"), IPAddress.Parse("255.255.255.0"), null, "eth1");
			table.Add(narrow);
			table.Add(any);
			table.Add(wide);
			Assert.Same(narrow, table.Get(IPAddress.Parse("10.1.2.200")));
			Assert.Same(wide, table.Get(IPAddress.Parse("10.1.3.1")));
			Assert.Same(any, table.Get(IPAddress.Parse("192.168.0.1")));
			Assert.Same(wide, table.Get(IPAddress.Parse("10.1.0.0"), IPAddress.Parse("255.255.0.0")));
			Assert.Null(table.Get(IPAddress.Parse("10.1.0.0"), IPAddress.Parse("255.255.255.0")));
			table.Remove(narrow);
			Assert.Same(wide, table.Get(IPAddress.Parse("10.1.2.200")));
			int count = 0;
			foreach (RoutingTable.Entry e in table)
				count++;
			// Counts the two entries left after the /24 was removed.
			Assert.Equal(2, count);
		}

		[Fact]
		public void IPv6LoopbackIsALocalAddress() { Run(LoopbackBody); }

		private static void LoopbackBody()
		{
			Simulator sim = Configure();
			// HostA's configuration names no IPv6 address; ::1 must still count as local.
			Assert.True(sim.GetNode("HostA").IsLocalAddress(IPAddress.Parse("::1")));
		}

		[Fact]
		public void FragmentsReassembleInAnyOrder() { Run(FragmentsBody); }

		private static void FragmentsBody()
		{
			Simulator sim = Configure();
			UdpPacket udp = new UdpPacket(1000, 7000);
			// The 3000 bytes are packed with an 8-byte UDP header into 3008 bytes for IP to carry.
			byte[] data = new byte[3000];
			new Random(2).NextBytes(data);
			udp.HigherLayerPacket = SocketDataPacket.CreatePacket(data, 0, ProtocolType.Udp);
			ByteArrayList bytes = new ByteArrayList(udp.GetBytesCount());
			udp.AppendBytes(bytes);

			// 3008 bytes in pieces of 1480, 1480 and 48; the last comes first, the first twice
			IPModule ip = (IPModule)sim.GetNode("HostB").GetModule("IP");
			// Fragments 0 and 1 carry 1480 bytes each, at 8-byte offsets 0 and 185. Fragment 2
			// carries 3008 − 2960 = 48 bytes at offset 370. The last fragment comes first and the
			// first one twice.
			int[] order = { 2, 0, 0, 1 };
			PacketInfo pInfo = null;
			for (int i = 0; i < order.Length; i++)
			{
				int offset = order[i] * 1480, length = Math.Min(1480, bytes.Count - offset);
				// MoreFragments is set on every fragment but the last. The offset is given in
				// 8-byte units, and all fragments share identification 42.
				IPv4Packet fragment = new IPv4Packet(5, 0, (ushort)(20 + length), 42, order[i] < 2 ? IPv4Packet.Flags.MoreFragments : IPv4Packet.Flags.None,
					(ushort)(offset / 8), 60, 17, (IPv4Address)IPAddress.Parse("10.0.1.10"), (IPv4Address)IPAddress.Parse("10.0.3.10"));
				fragment.HigherLayerPacket = UnknownPacket.CreatePacket(bytes.Bytes, offset, length);
				pInfo = new PacketInfo(fragment);
				// While the datagram is incomplete, ReceivePacket sets pInfo to null. The last
				// fragment to arrive leaves the reassembled UDP packet in pInfo.
				ip.ReceivePacket(ref pInfo);
				if (i < order.Length - 1)
					Assert.Null(pInfo);		// kept until the datagram is whole
			}
			UdpPacket whole = (UdpPacket)pInfo.Packet;
			Assert.Equal(7000, whole.DestinationPort);
			Assert.Equal(data, ((DataPacket)whole.HigherLayerPacket).Data);
			// The sender's address is kept from the fragments' source address.
			Assert.Equal(IPAddress.Parse("10.0.1.10"), pInfo.RemoteAddress);
		}
	}
}
