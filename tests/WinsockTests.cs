/*
 * Drives the console's remote-sockets service on the Ethernet sample from this test process, first
 * through the managed RemoteSocketsManager and then through the Winsock bridge's Wsp* entry
 * points. Those entry points take raw Winsock structures and report a failure as -1 with a code in
 * *lpErrno. WithSimulator starts the console, waits for its startup line, runs a body in a fresh
 * AppDomain through Isolated.Run, then ends the console. Socket completions and AsyncSelect
 * notices come back through SocketCallbackObject's static wrapper delegates, which ServeSockets
 * points at Completion objects and an event list.
 */
extern alias Winsock;
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using NetSim.Core;
using Xunit;
using Module = Winsock::Module;
using RemoteSockets = Winsock::NetSim.RemoteSockets;
using _REDIRECTION = Winsock::_REDIRECTION;
using fd_set = Winsock::fd_set;
using sockaddr = Winsock::sockaddr;
using sockaddr_in = Winsock::sockaddr_in;
using timeval = Winsock::timeval;

namespace NetSim.Tests
{
	/// <summary>
	/// Job 6 (remote sockets served by the console with -rs:tcp) and job 14 (the Winsock bridge's
	/// Wsp* functions), against the console on the Ethernet sample: HostB 10.0.3.10 and the web
	/// server Web 10.0.3.80 share one LAN.
	/// </summary>
	public unsafe class WinsockTests
	{
		/// <summary>Runs body while the console serves remote sockets on port 9001.</summary>
		private static void WithSimulator(CrossAppDomainDelegate body)
		{
			using (Process console = ConsoleProgram.Start("-pt:simple -rs:tcp \"" + Paths.Sample("ethernet/ethernet.xml") + "\""))
			{
				try
				{
					string line;
					// Skips output up to the startup line; if the output ends first, line is null
					// and the assert below fails.
					while ((line = console.StandardOutput.ReadLine()) != null && !line.Contains("Starting simulator..."))
					{
					}
					Assert.Contains("Done.", line);
					// The body runs in a new AppDomain, so static state it sets, such as the
					// wrapper delegates, does not outlive the test.
					Isolated.Run(body);
				}
				finally
				{
					// Writes an empty line to the console's input and allows 10 s for it to exit
					// before killing it.
					console.StandardInput.WriteLine();
					if (!console.WaitForExit(10000))
						console.Kill();
				}
			}
		}

		[Fact]
		public void RemoteSocketsServeAVirtualNode()
		{
			WithSimulator(ServeSockets);
		}

		private class Completion
		{
			/// <summary>
			/// Set by a wrapper delegate when the operation that carried this object as its state
			/// completes; for a receive that met the end of data, Bytes is 0.
			/// </summary>
			public ManualResetEvent Done = new ManualResetEvent(false);
			public byte[] Data;
			public int Bytes;
		}

		private static int Open(RemoteSocketsManager manager, string node, SocketCallbackObject callback)
		{
			// The callback is marshalled by reference so the console can call it back; the node
			// name selects the virtual node, and an unknown name gives -1.
			return manager.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, RemotingServices.Marshal(callback), node);
		}

		private static void ServeSockets()
		{
			ArrayList events = ArrayList.Synchronized(new ArrayList());
			// The wrapper delegates are static, so each send or receive passes its own Completion
			// as state, and the delegate stores the result there.
			SocketCallbackObject.SetWrapperSendDelegate(delegate(int bytes, object state) { ((Completion)state).Bytes = bytes; ((Completion)state).Done.Set(); });
			SocketCallbackObject.SetWrapperReceiveDelegate(delegate(byte[] data, int bytes, object state) { ((Completion)state).Data = data; ((Completion)state).Bytes = bytes; ((Completion)state).Done.Set(); });
			SocketCallbackObject.SetWrapperAsyncSelectDelegate(delegate(int socket, IntPtr hWnd, uint wMsg, AsyncSelectEvent e) { events.Add(wMsg + ":" + e); });

			RemoteSocketsManager manager = RemoteSockets.GetManager("localhost", 9001);
			Assert.Equal(-1, Open(manager, "Nowhere", new SocketCallbackObject()));
			int listener = Open(manager, "HostB", new SocketCallbackObject());
			SocketCallbackObject clientCallback = new SocketCallbackObject();
			int client = Open(manager, "Web", clientCallback);
			// The listener on HostB binds the any-address on port 8080; the client socket lives on
			// Web.
			manager.Bind(listener, new IPEndPoint(new IPAddress(0L), 8080));
			manager.Listen(listener, 5);

			EndPoint acceptedLocal = null;
			SocketCallbackObject acceptedCallback = new SocketCallbackObject();
			int accepted = 0;
			Thread acceptor = new Thread(delegate() { accepted = manager.Accept(listener, out acceptedLocal, RemotingServices.Marshal(acceptedCallback)); });
			acceptor.Start();
			manager.Connect(client, new IPEndPoint(IPAddress.Parse("10.0.3.10"), 8080));
			Assert.True(acceptor.Join(10000), "Accept did not return");
			Assert.Equal("10.0.3.10:8080", acceptedLocal.ToString());
			Assert.Equal("10.0.3.80", ((IPEndPoint)manager.GetLocalEndPoint(client)).Address.ToString());

			byte[] option = null;
			int optionLength = 4;
			manager.GetSockOpt(client, SocketOptionLevel.Socket, SocketOptionName.SendBuffer, ref option, ref optionLength);
			// The option comes back as the four bytes of BitConverter.GetBytes(65536), so it is
			// compared as a byte array.
			Assert.Equal(BitConverter.GetBytes(65536), option);
			manager.SetSockOpt(client, SocketOptionLevel.Socket, SocketOptionName.KeepAlive, IntPtr.Zero, 4);

			// AsyncSelect reports new data with the window message given; the send completes
			// through the client's callback.
			manager.AsyncSelect(accepted, new IntPtr(7), 1025, AsyncSelectEvent.Read | AsyncSelectEvent.Close);
			// The pending send is registered under id 1 before Send is called with the same id, so
			// its completion lands in sent.
			Completion sent = new Completion();
			clientCallback.SetPendingSend(1, sent);
			manager.Send(client, Encoding.ASCII.GetBytes("hello"), 5, 1);
			Assert.True(sent.Done.WaitOne(10000), "no send completion");
			Assert.Equal(5, sent.Bytes);

			// Notices are stored as message and event, so the Read notice for message 1025 is
			// "1025:Read"; this polls up to 10 s for it.
			for (int i = 0; i < 100 && !events.Contains("1025:Read"); i++)
				Thread.Sleep(100);
			Assert.Contains("1025:Read", events.ToArray());
			ArrayList read = new ArrayList { accepted }, write = new ArrayList { client }, except = new ArrayList();
			// Two sockets are ready: accepted holds unread data and client can write; Select cuts
			// each list down to its ready sockets.
			Assert.Equal(2, manager.Select(ref read, ref write, ref except, 2000000));
			Assert.Equal(new object[] { accepted }, read.ToArray());
			Assert.Equal(new object[] { client }, write.ToArray());

			Completion received = new Completion();
			// Id 2 ties this receive of up to 100 bytes to received.
			acceptedCallback.SetPendingReceive(2, received);
			manager.Receive(accepted, 100, 2);
			Assert.True(received.Done.WaitOne(10000), "no receive completion");
			Assert.Equal("hello", Encoding.ASCII.GetString(received.Data, 0, received.Bytes));

			// After the peer shuts down, the socket selects readable and Receive completes with
			// 0 bytes.
			manager.Shutdown(client, SocketShutdown.Both);
			// The lists are rebuilt because the previous Select replaced them with its ready
			// sockets.
			read = new ArrayList { accepted };
			write = new ArrayList();
			Assert.Equal(1, manager.Select(ref read, ref write, ref except, 5000000));
			Completion end = new Completion();
			acceptedCallback.SetPendingReceive(3, end);
			manager.Receive(accepted, 100, 3);
			Assert.True(end.Done.WaitOne(10000), "no end of data");
			Assert.Equal(0, end.Bytes);

			foreach (int s in new int[] { client, accepted, listener })
				manager.CloseSocket(s);

			// A socket closed before it was bound lingers in the node's table; a connect on the
			// same node right after still gets the answer to its own SYN.
			manager.CloseSocket(Open(manager, "HostB", new SocketCallbackObject()));
			int next = Open(manager, "HostB", new SocketCallbackObject());
			manager.Connect(next, new IPEndPoint(IPAddress.Parse("10.0.3.80"), 80));
			manager.CloseSocket(next);
		}

		[Fact]
		public void BridgeConvertsAddressesSetsAndErrors()
		{
			WithSimulator(Bridge);
		}

		private static void Bridge()
		{
			// One block of 1024 bytes holds every structure at a fixed offset: the error code at
			// 0, the redirection at 8, the sockaddr_in at 48, two fd_sets of 260 bytes at 64 and
			// 324, the timeval at 584 and the text from 600.
			byte* memory = stackalloc byte[1024];
			int* lpErrno = (int*)memory;
			_REDIRECTION* redirection = (_REDIRECTION*)(memory + 8);
			sockaddr_in* name = (sockaddr_in*)(memory + 48);
			fd_set* readfds = (fd_set*)(memory + 64);
			fd_set* writefds = (fd_set*)(memory + 324);
			timeval* timeout = (timeval*)(memory + 584);
			char* text = (char*)(memory + 600);
			// Zeroing first leaves every field the test never sets, such as sin_addr and tv_sec,
			// at 0.
			for (int i = 0; i < 1024; i++)
				memory[i] = 0;
			// Each Wsp* call finds the console through this redirection, which names localhost and
			// port 9001.
			SetComputer(redirection, "localhost", 9001);

			RemoteSocketsManager manager = RemoteSockets.GetManager("localhost", 9001);
			// Both sockets are made on HostB through the managed manager; their handles are then
			// passed to the bridge as uint.
			int listener = manager.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, RemotingServices.Marshal(new SocketCallbackObject()), "HostB");
			int second = manager.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, RemotingServices.Marshal(new SocketCallbackObject()), "HostB");

			// sockaddr_in: family 2 at 0, port in network order at 2 (a port above 32767 too),
			// address at 4; INADDR_ANY reaches the simulator as the any-address.
			name->sin_family = 2;
			// 50000 is 0xC350; in network order its bytes are C3 50, which a ushort on a
			// little-endian machine reads as 0x50C3.
			name->sin_port = 0x50c3;	// 50000
			Assert.Equal(0, Module.WspBind((uint)listener, (sockaddr*)name, 16, lpErrno, redirection));
			// Binding second to the same address and port fails, with 10048 in *lpErrno.
			Assert.Equal(-1, Module.WspBind((uint)second, (sockaddr*)name, 16, lpErrno, redirection));
			Assert.Equal(10048, *lpErrno);
			Assert.Equal(0, Module.WspListen((uint)listener, 5, lpErrno, redirection));
			// 16 is the size of a sockaddr_in; the port is cleared so the next assert shows that
			// GetSockName wrote it.
			int namelen = 16;
			name->sin_port = 0;
			Assert.Equal(0, Module.WspGetSockName((uint)listener, (sockaddr*)name, &namelen, lpErrno, redirection));
			Assert.Equal(0x50c3, name->sin_port);
			Assert.Equal(0u, name->sin_addr);
			// The text ends in a null, counted in the length, whatever the buffer held before.
			uint length = 64;
			// Filling the buffer with 'x' shows that the call itself writes the null after the
			// text; new string reads up to that null.
			for (int i = 0; i < 32; i++)
				text[i] = 'x';
			Assert.Equal(0, Module.WspAddressToString((sockaddr*)name, 16, null, (ushort*)text, &length, lpErrno, redirection));
			Assert.Equal("0.0.0.0:50000", new string(text));
			// The length counts bytes: 13 characters of text plus the null are 14 two-byte
			// characters, 28 bytes.
			Assert.Equal(28u, length);
			length = 8;
			// A buffer of 8 bytes is shorter than the 28 needed, so the call fails with 10014.
			Assert.Equal(-1, Module.WspAddressToString((sockaddr*)name, 16, null, (ushort*)text, &length, lpErrno, redirection));
			Assert.Equal(10014, *lpErrno);
			// Even with the buffer still too small, an address length of 8 gives 10022, so the
			// address length is checked first.
			Assert.Equal(-1, Module.WspAddressToString((sockaddr*)name, 8, null, (ushort*)text, &length, lpErrno, redirection));
			Assert.Equal(10022, *lpErrno);
			// A family other than 2 makes the bind fail with 10049.
			name->sin_family = 23;
			Assert.Equal(-1, Module.WspBind((uint)second, (sockaddr*)name, 16, lpErrno, redirection));
			Assert.Equal(10049, *lpErrno);

			// fd_set: a count then the handles; a handle the simulator does not know is dropped
			// from the read set, and a handle given twice comes back once.
			name->sin_family = 2;
			name->sin_port = (ushort)IPAddress.HostToNetworkOrder((short)80);
			name->sin_addr = BitConverter.ToUInt32(IPAddress.Parse("10.0.3.80").GetAddressBytes(), 0);
			// With no data buffers or flow specs, the connect takes only the address and returns
			// 0.
			Assert.Equal(0, Module.WspConnect((uint)second, (sockaddr*)name, 16, null, null, null, null, lpErrno, redirection));
			readfds->fd_count = 2;
			readfds->fd_array[0] = (uint)listener;
			// 99999 is a handle the simulator never gave out.
			readfds->fd_array[1] = 99999;
			writefds->fd_count = 2;
			writefds->fd_array[0] = (uint)second;
			writefds->fd_array[1] = (uint)second;
			// Only the microseconds are set; tv_sec is still 0, so the wait is 100 ms.
			timeout->tv_usec = 100000;
			// The sets are rewritten in place: the read set keeps neither the listener nor the
			// unknown handle.
			Module.WspSelect(0, readfds, writefds, null, timeout, lpErrno, redirection);
			Assert.Equal(0u, readfds->fd_count);
			Assert.Equal(1u, writefds->fd_count);
			Assert.Equal((uint)second, writefds->fd_array[0]);

			// The error mapping: bad arguments before the simulator is asked, unsupported calls,
			// and a simulator that cannot be reached.
			Assert.Equal(-1, Module.WspShutdown((uint)second, 7, lpErrno, redirection));
			Assert.Equal(10022, *lpErrno);
			// Level 99 is rejected as a bad argument with 10022, while level 0xffff with option
			// 12345 gives 10042.
			Assert.Equal(-1, Module.WspSetSockOpt((uint)second, 99, 8, (sbyte*)text, 4, lpErrno, redirection));
			Assert.Equal(10022, *lpErrno);
			Assert.Equal(-1, Module.WspSetSockOpt((uint)second, 0xffff, 12345, (sbyte*)text, 4, lpErrno, redirection));
			Assert.Equal(10042, *lpErrno);
			// GetPeerName on this socket fails with 10050, the same code the bind below gets when
			// no simulator answers.
			Assert.Equal(-1, Module.WspGetPeerName((uint)second, (sockaddr*)name, &namelen, lpErrno, redirection));
			Assert.Equal(10050, *lpErrno);
			Assert.Equal(0, Module.WspShutdown((uint)second, 2, lpErrno, redirection));
			Assert.Equal(0, Module.WspCloseSocket((uint)second, lpErrno, redirection));
			Assert.Equal(0, Module.WspCloseSocket((uint)listener, lpErrno, redirection));

			// Binding a listener to port 0 takes a free loopback port; stopping it at once leaves
			// a port where nothing listens.
			TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
			unused.Start();
			ushort port = (ushort)((IPEndPoint)unused.LocalEndpoint).Port;
			unused.Stop();
			SetComputer(redirection, "localhost", port);
			name->sin_addr = 0;
			// With the redirection pointing at that port, the bind fails with 10050 even for
			// handle 1, which was never opened.
			Assert.Equal(-1, Module.WspBind(1, (sockaddr*)name, 16, lpErrno, redirection));
			Assert.Equal(10050, *lpErrno);
		}

		private static void SetComputer(_REDIRECTION* redirection, string computer, ushort port)
		{
			// Copies at most 32 characters of the name as bytes and fills the rest of the field
			// with zeros.
			for (int i = 0; i < 32; i++)
				redirection->computer[i] = i < computer.Length ? (sbyte)computer[i] : (sbyte)0;
			redirection->port = port;
		}
	}
}
