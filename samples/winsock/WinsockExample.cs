/*
 * Acts as the Winsock hook's caller against a simulator. It registers wrapper delegates, gets a
 * RemoteSocketsManager, and opens sockets on a node through NewSocket, which keeps each socket's
 * callback object in a table. Module's Wsp* calls get zeroed unmanaged blocks for the error slot,
 * the redirection and addresses. Send and Receive run asynchronously: each is paired with a
 * Completion under a context number, and the wrapper delegates signal that Completion when the
 * call finishes.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using NetSim.Core;

namespace NetSim.Examples
{
	/// <summary>
	/// Plays the native Winsock hook's part against a simulator started with -rs:tcp: it opens
	/// sockets on a virtual node through the RemoteSocketsManager, calls Module's Wsp* functions
	/// with unmanaged memory as the hook does, and fetches a page from a web server through the
	/// manager's Send and Receive.
	///   mono run/WinsockExample.exe node webServerAddress pagePath [computer [port]]
	/// </summary>
	public static unsafe class WinsockExample
	{
		/// <summary>
		/// Milliseconds each Send or Receive is waited for, so 10 seconds.
		/// </summary>
		private const int Timeout = 10000;

		/// <summary>One pending Send or Receive; the wrapper delegates complete it.</summary>
		private class Completion
		{
			public ManualResetEvent Done = new ManualResetEvent(false);
			public byte[] Data;
			public int Bytes;
		}

		/// <summary>
		/// Socket number to its SocketCallbackObject, filled by NewSocket and read before each Send
		/// and Receive.
		/// </summary>
		private static Hashtable callbacks = new Hashtable();
		private static int* lpErrno;
		private static _REDIRECTION* lpRedirection;

		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("Usage: WinsockExample node webServerAddress pagePath [computer [port]]");
				return 2;
			}
			string node = args[0];
			IPAddress webServer = IPAddress.Parse(args[1]);
			string path = args[2];
			string computer = args.Length > 3 ? args[3] : "localhost";
			ushort port = args.Length > 4 ? ushort.Parse(args[4]) : (ushort)9001;

			// The hook's per-call blocks: the error slot and the redirection naming the simulator.
			lpErrno = (int*)Alloc(sizeof(int));
			lpRedirection = (_REDIRECTION*)Alloc(sizeof(_REDIRECTION));
			byte[] name = Encoding.ASCII.GetBytes(computer);
			// At most 31 bytes are copied into the 32-byte field, so the last byte stays zero from
			// Alloc and the name is always NUL-terminated.
			for (int i = 0; i < name.Length && i < 31; i++)
				lpRedirection->computer[i] = (sbyte)name[i];
			lpRedirection->port = port;
			// One address block, reused for every bind, connect and getsockname below.
			sockaddr_in* address = (sockaddr_in*)Alloc(sizeof(sockaddr_in));

			// The delegates are set before any socket exists, so every completion reaches Received
			// or Sent.
			SocketCallbackObject.SetWrapperReceiveDelegate(Received);
			SocketCallbackObject.SetWrapperSendDelegate(Sent);
			SocketCallbackObject.SetWrapperAsyncSelectDelegate(AsyncSelected);

			RemoteSocketsManager manager;
			try
			{
				manager = RemoteSockets.GetManager(computer, port);
			}
			catch (ApplicationException e)
			{
				Console.WriteLine(e.Message);
				// With no simulator the bind is still tried on socket 1 and its result printed;
				// the exit code is 1.
				SetAddress(address, IPAddress.Any, 8080);
				Report("WspBind(0.0.0.0:8080) without a simulator", Module.WspBind(1, (sockaddr*)address, 16, lpErrno, lpRedirection));
				return 1;
			}
			Console.WriteLine("Simulator at {0}:{1}, node {2}", computer, port, node);

			// Like a program, the example reports a failed call and does not go on with that socket.
			int client = NewSocket(manager, node);
			if (client == -1)
			{
				Console.WriteLine("Socket on node {0} refused", node);
				return 1;
			}
			int* keepAlive = (int*)Alloc(sizeof(int));
			*keepAlive = 1;
			// The option value is a 4-byte int holding 1.
			Report("WspSetSockOpt(SOL_SOCKET, SO_KEEPALIVE)", Module.WspSetSockOpt((uint)client, 0xffff, 8, (sbyte*)keepAlive, 4, lpErrno, lpRedirection));
			SetAddress(address, webServer, 80);
			if (Report("WspConnect(" + webServer + ":80)", Module.WspConnect((uint)client, (sockaddr*)address, 16, null, null, null, null, lpErrno, lpRedirection)) == -1)
				return 1;
			PrintName("client", client, address);

			fd_set* readfds = (fd_set*)Alloc(sizeof(fd_set));
			fd_set* writefds = (fd_set*)Alloc(sizeof(fd_set));
			timeval* timeout = (timeval*)Alloc(sizeof(timeval));
			readfds->fd_count = 1;
			readfds->fd_array[0] = (uint)client;
			writefds->fd_count = 2;
			writefds->fd_array[0] = (uint)client;
			writefds->fd_array[1] = (uint)client;
			// tv_sec stays 0 from Alloc, so the wait is 100000 microseconds, or 0.1 s.
			timeout->tv_usec = 100000;
			Report("WspSelect(read {client}, write {client, client}, 0.1 s)", Module.WspSelect(0, readfds, writefds, null, timeout, lpErrno, lpRedirection));
			Console.WriteLine("  ready to read: {0}, ready to write: {1}", Handles(readfds), Handles(writefds));

			byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + webServer + "\r\n\r\n");
			Completion send = new Completion();
			((SocketCallbackObject)callbacks[client]).SetPendingSend(1, send);
			manager.Send(client, request, request.Length, 1);
			if (!send.Done.WaitOne(Timeout))
				throw new TimeoutException("Send did not complete");
			Console.WriteLine("Send: {0} of {1} bytes", send.Bytes, request.Length);

			StringBuilder page = new StringBuilder();
			// Contexts start at 2 and grow, so no Receive shares a context with the Send or with
			// an earlier Receive.
			for (int context = 2; ; context++)
			{
				Completion receive = new Completion();
				((SocketCallbackObject)callbacks[client]).SetPendingReceive(context, receive);
				manager.Receive(client, 4096, context);
				if (!receive.Done.WaitOne(Timeout))
					throw new TimeoutException("Receive did not complete");
				// A receive of zero or fewer bytes ends the page.
				if (receive.Bytes <= 0)
					break;
				page.Append(Encoding.ASCII.GetString(receive.Data, 0, receive.Bytes));
			}
			Console.WriteLine("Receive: {0} bytes", page.Length);
			Console.WriteLine(page);
			Report("WspShutdown(SD_BOTH)", Module.WspShutdown((uint)client, 2, lpErrno, lpRedirection));

			int listener = NewSocket(manager, node);
			int second = NewSocket(manager, node);
			SetAddress(address, IPAddress.Any, 8080);
			// Both sockets bind the same port; the listener listens only if its own bind returned
			// something other than -1.
			bool bound = Report("WspBind(0.0.0.0:8080)", Module.WspBind((uint)listener, (sockaddr*)address, 16, lpErrno, lpRedirection)) != -1;
			Report("WspBind(0.0.0.0:8080) second socket", Module.WspBind((uint)second, (sockaddr*)address, 16, lpErrno, lpRedirection));
			if (bound)
			{
				Report("WspListen", Module.WspListen((uint)listener, 5, lpErrno, lpRedirection));
				PrintName("listener", listener, address);
			}

			// All three sockets are closed, the listener even when its bind failed.
			foreach (int s in new int[] { client, second, listener })
				Report("WspCloseSocket(" + s + ")", Module.WspCloseSocket((uint)s, lpErrno, lpRedirection));
			return 0;
		}

		/// <summary>Zeroed unmanaged memory, as the hook's callers hand it in.</summary>
		private static void* Alloc(int size)
		{
			// AllocHGlobal does not clear memory, so each byte is zeroed here.
			byte* p = (byte*)Marshal.AllocHGlobal(size);
			for (int i = 0; i < size; i++)
				p[i] = 0;
			return p;
		}

		/// <summary>getsockname, then the address as text.</summary>
		private static void PrintName(string what, int socket, sockaddr_in* address)
		{
			int namelen = 16;
			Report("WspGetSockName(" + what + ")", Module.WspGetSockName((uint)socket, (sockaddr*)address, &namelen, lpErrno, lpRedirection));
			uint length = 64;
			// new string(char*) below reads up to the first NUL.
			char* text = stackalloc char[32];
			Report("WspAddressToString", Module.WspAddressToString((sockaddr*)address, 16, null, (ushort*)text, &length, lpErrno, lpRedirection));
			Console.WriteLine("  {0} address: {1}", what, new string(text));
		}

		private static int NewSocket(RemoteSocketsManager manager, string node)
		{
			SocketCallbackObject callback = new SocketCallbackObject();
			int socket = manager.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, RemotingServices.Marshal(callback), node);
			// The callback is told its socket number only after the manager has returned that
			// number.
			callback.SetHashCode(socket);
			callbacks[socket] = callback;
			return socket;
		}

		private static void SetAddress(sockaddr_in* address, IPAddress ip, ushort port)
		{
			address->sin_family = 2;
			// Port 80 becomes bytes 00 50 in memory, which is network order.
			address->sin_port = (ushort)IPAddress.HostToNetworkOrder((short)port);
			// BitConverter and the store both use the machine's byte order, so the bytes of the
			// address stay in their original order.
			address->sin_addr = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
		}

		private static int Report(string call, int result)
		{
			// On -1 the error code is read from the shared error slot that each Wsp* call is
			// given.
			if (result == -1)
				Console.WriteLine("{0} = -1, error {1}", call, *lpErrno);
			else
				Console.WriteLine("{0} = {1}", call, result);
			// The result is returned unchanged so callers can test it for -1.
			return result;
		}

		private static string Handles(fd_set* set)
		{
			string[] handles = new string[set->fd_count];
			for (int i = 0; i < handles.Length; i++)
				handles[i] = set->fd_array[i].ToString();
			return "{" + String.Join(", ", handles) + "}";
		}

		private static void Received(byte[] data, int bytesTransferred, object state)
		{
			// The state is the Completion passed to SetPendingReceive. Data and Bytes are set
			// before Done is signalled, so the waiting thread reads them only once they are
			// filled.
			Completion completion = (Completion)state;
			completion.Data = data;
			completion.Bytes = bytesTransferred;
			completion.Done.Set();
		}

		private static void Sent(int bytesTransferred, object state)
		{
			Completion completion = (Completion)state;
			completion.Bytes = bytesTransferred;
			completion.Done.Set();
		}

		/// <summary>
		/// Events are only printed.
		/// </summary>
		private static void AsyncSelected(int socket, IntPtr hWnd, uint wMsg, AsyncSelectEvent events)
		{
			Console.WriteLine("AsyncSelect on socket {0}: {1}", socket, events);
		}
	}
}
