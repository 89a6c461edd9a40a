/*
 * Emulates the System.Net.Sockets.Socket programming model on a simulated node. Each NetSimSocket
 * is attached to the node's socket module and calls it to bind, connect, send, shut down and
 * close. The module pushes inbound traffic back through NewData, NewConnectionRequest and
 * ConnectCallback. Received payloads and accepted child sockets wait in synchronized queues, and
 * two ManualResetEvents wake threads blocked in Receive, Accept or Connect; the simulator's stop
 * event sets both. The synchronous calls are the core: the Begin/End pairs run them on thread-pool
 * workers and Select polls readiness, while almost every failure surfaces as a SocketException
 * carrying WSAENETDOWN.
 */
namespace NetSim.Core
{
	using System;
	using System.Net.Sockets;
	using System.Collections;
	using System.Threading;

	/// <summary>
	/// Instances come from the public constructor for user sockets and from the private one for
	/// connections accepted by a listener; each gets a process-wide unique ID and is registered
	/// with its module.
	/// </summary>
	public class NetSimSocket
	{
		// Socket error constants 
		#region Socket Error Constants
		//
		// Summary:
		// Interrupted system call.
		internal const int WSAEINTR = 10004; 
		// Summary:
		// Permission denied.
		internal const int WSAEACCES = 10013; 
		// Summary:
		// Bad address.
		internal const int WSAEFAULT = 10014; 
		// Summary:
		// Invalid argument.
		internal const int WSAEINVAL = 10022; 
		// Summary:
		// Too many open files.
		internal const int WSAEMFILE = 10024; 
		// Summary:
		// Resource temporarily unavailable.
		internal const int WSAEWOULDBLOCK = 10035; 
		// Summary:
		// Operation now in progress.
		internal const int WSAEINPROGRESS = 10036; 
		// Summary:
		// Operation already in progress.
		internal const int WSAEALREADY = 10037; 
		// Summary:
		// Socket operation on nonsocket.
		internal const int WSAENOTSOCK = 10038; 
		// Summary:
		// Destination address required.
		internal const int WSAEDESTADDRREQ = 10039; 
		// Summary:
		// Message too long.
		internal const int WSAEMSGSIZE = 10040; 
		// Summary:
		// Protocol wrong type for socket.
		internal const int WSAEPROTOTYPE = 10041; 
		// Summary:
		// Bad protocol option.
		internal const int WSAENOPROTOOPT = 10042; 
		// Summary:
		// Protocol not supported.
		internal const int WSAEPROTONOSUPPORT = 10043; 
		// Summary:
		// Socket type not supported.
		internal const int WSAESOCKTNOSUPPORT = 10044; 
		// Summary:
		// Operation not supported.
		internal const int WSAEOPNOTSUPP = 10045; 
		// Summary:
		// Protocol family not supported.
		internal const int WSAEPFNOSUPPORT = 10046; 
		// Summary:
		// Address family not supported by protocol family.
		internal const int WSAEAFNOSUPPORT = 10047; 
		// Summary:
		// Address already in use.
		internal const int WSAEADDRINUSE = 10048; 
		// Summary:
		// Cannot assign requested address.
		internal const int WSAEADDRNOTAVAIL = 10049; 
		// Summary:
		// Network is down.
		internal const int WSAENETDOWN = 10050; 
		// Summary:
		// Network is unreachable.
		internal const int WSAENETUNREACH = 10051; 
		// Summary:
		// Network dropped connection on reset.
		internal const int WSAENETRESET = 10052; 
		// Summary:
		// Software caused connection abort.
		internal const int WSAECONNABORTED = 10053; 
		// Summary:
		// Connection reset by peer.
		internal const int WSAECONNRESET = 10054; 
		// Summary:
		// No buffer space available.
		internal const int WSAENOBUFS = 10055; 
		// Summary:
		// Socket is already connected.
		internal const int WSAEISCONN = 10056; 
		// Summary:
		// Socket is not connected.
		internal const int WSAENOTCONN = 10057; 
		// Summary:
		// Cannot send after socket shutdown.
		internal const int WSAESHUTDOWN = 10058; 
		// Summary:
		// Connection timed out.
		internal const int WSAETIMEDOUT = 10060; 
		// Summary:
		// Connection refused.
		internal const int WSAECONNREFUSED = 10061; 
		// Summary:
		// Host is down.
		internal const int WSAEHOSTDOWN = 10064; 
		// Summary:
		// No route to host.
		internal const int WSAEHOSTUNREACH = 10065; 
		// Summary:
		// Too many processes.
		internal const int WSAEPROCLIM = 10067; 
		// Summary:
		// Network subsystem is unavailable.
		internal const int WSASYSNOTREADY = 10091; 
		// Summary:
		// Winsock.dll version out of range.
		internal const int WSAVERNOTSUPPORTED = 10092; 
		// Summary:
		// Successful WSAStartup not yet performed.
		internal const int WSANOTINITIALISED = 10093; 
		// Summary:
		// Graceful shutdown in progress.
		internal const int WSAEDISCON = 10101; 
		// Summary:
		// Class type not found.
		internal const int WSATYPE_NOT_FOUND = 10109; 
		// Summary:
		// Host not found. This error is also returned by System.Net.Dns.GetHostByName,
		// System.Net.Dns.GetHostByAddress, System.Net.Dns.Resolve, and System.Net.Dns.GetHostByAddress.
		internal const int WSAHOST_NOT_FOUND = 11001; 
		// Summary:
		// Nonauthoritative host not found.
		internal const int WSATRY_AGAIN = 11002; 
		// Summary:
		// Nonrecoverable error. This often indicates a fault caused by a call to WSAStartup
		// or WSACleanup.
		internal const int WSANO_RECOVERY = 11003; 
		// Summary:
		// Valid name, no data record of requested type.
		internal const int WSANO_DATA = 11004; 
		#endregion
		/// <summary>
		/// Name of the module looked up on the node given to the public constructor; a node without
		/// such a module makes construction fail.
		/// </summary>
		private const string StdSocketModuleName = "SocketModule";
		/// <summary>
		/// Milliseconds a blocking TCP Connect waits for ConnectCallback before throwing; 30000 is
		/// thirty seconds.
		/// </summary>
		private const int ConnectTimeout = 30000;

		/// <summary>
		/// Value for closed socket. 
		/// </summary>
		public const int INVALID_SOCKET = -1;

		/// <summary>
		/// Set only for stream sockets, including accepted children; datagram sockets leave it
		/// null, which is why many paths test CInfo != null.
		/// </summary>
		private ConnectionInfo connectionInfo;
		/// <summary>
		/// Retrieves socket info. 
		/// </summary>
		public ConnectionInfo CInfo { get { return connectionInfo; } }
		
		private int id;
		/// <summary>
		/// Returns the current counter and then increments it, so the first socket gets 1; the lock
		/// keeps IDs unique when sockets are created from several threads.
		/// </summary>
		private static int GetNextID() 
		{
			lock(_idCounterLock)
			{
				return idCounter++;
			}
		}

		/// <summary>
		/// Set by Close and never cleared; most operations check it and then throw
		/// ObjectDisposedException.
		/// </summary>
		private bool closed;

		private bool connected;
		private AddressFamily addressFamily;
		private SocketType socketType;
		private ProtocolType protocolType;

		/// <summary>
		/// Shared by Connect, which waits for the handshake, and Accept, which waits for a request;
		/// it starts signalled, so each waiter resets it before waiting.
		/// </summary>
		internal ManualResetEvent waitForConnect = new ManualResetEvent(true);
		/// <summary>
		/// Synchronized wrappers, because NewData may enqueue on another thread while ReceiveFrom
		/// dequeues; entries are DataQueueEntry items.
		/// </summary>
		protected Queue incomingData;
		protected Queue incomingOutOfBandData;
		/// <summary>
		/// Created only for connection-oriented sockets; holds ConnectQueueEntry children until
		/// Accept takes them.
		/// </summary>
		protected Queue incomingConnectionRequests;
		private bool blocking = true;
		static int idCounter = 1;
		static object _idCounterLock = new object();

		/// <summary>
		/// Reported by GetSocketOption for SendBuffer.
		/// </summary>
		int OptSendBuffer = 65536;


		private bool boundToAny;
		private System.Net.EndPoint localEndPoint;
		private System.Net.EndPoint remoteEndPoint;
		/// <summary>
		/// Set by Bind(localEP, true); it makes SetLocalEndPoint keep the local address as
		/// IPAddress.Any.
		/// </summary>
		private bool keepAny = false;
		/// <summary>
		/// Every outward operation (bind check, connect, send, shutdown, close) goes through this
		/// module.
		/// </summary>
		private ISocketModule owningModule;

		#region properties
		/// <summary>
		/// Returns unique id of the socket. 
		/// </summary>
		public int ID { get { return id; } }

		/// <summary>
		/// Returns true if socket is in connected state. 
		/// </summary>
		public bool Connected { get { return connected; } }

		public AddressFamily AddressFamily { get { return addressFamily; } }
		public SocketType SocketType { get { return socketType; } }
		public ProtocolType ProtocolType { get { return protocolType; } }
		public bool SupportsIPv4 { get { return true; } }
		public bool SupportsIPv6 { get { return false; } }
		/// <summary>
		/// Asks the connection's out-of-order packet store how much is available from
		/// InWindowStart; it goes through CInfo, which only connection-oriented sockets have.
		/// </summary>
		public int Available { get {return CInfo.InOutOfOrderPackets.Available(CInfo.InWindowStart);} }
		public bool Blocking { get { return blocking; } set{blocking = value;} }
		/// <summary>
		/// No OS handle exists, so the unique ID is wrapped instead and distinct sockets still get
		/// distinct handles.
		/// </summary>
		public System.IntPtr Handle { get { return new System.IntPtr(ID); } }

		public bool BoundToAny { get { return boundToAny; } }
		public System.Net.EndPoint LocalEndPoint { get { return localEndPoint; } }
		public System.Net.EndPoint RemoteEndPoint { get { return remoteEndPoint; } }
		#endregion
	
		/// <summary>
		/// Fails with WSAENETDOWN when the node's item is null or not an ISocketModule.
		/// SetSocketParams runs before RegisterNewSocket, so an invalid type/protocol combination
		/// throws before the module ever sees the socket. The stop-event subscription made last is
		/// removed again in Close.
		/// </summary>
		public NetSimSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, Node node)
		{
			incomingData = Queue.Synchronized(new Queue());
			incomingOutOfBandData = Queue.Synchronized(new Queue());
			IModule moduleItem = (IModule)node.GetItem(NodeItemKind.Module, StdSocketModuleName);
			if (moduleItem == null) throw new SocketException(WSAENETDOWN);
			ISocketModule module = moduleItem as ISocketModule;
			if (module == null) throw new SocketException(WSAENETDOWN);
			owningModule = module;
			id = GetNextID();
			SetSocketParams(addressFamily, socketType, protocolType);
			if (socketType == SocketType.Stream)
			{
				connectionInfo = new ConnectionInfo(this);
				incomingConnectionRequests = Queue.Synchronized(new Queue());
			}
			owningModule.RegisterNewSocket(this);
			Simulator.GetInstance().StopEvent += new Simulator.StopEventDelegate(SimulatorStopEventHandler);
		}

		/// <summary>
		/// Used by NewConnectionRequest for the accepted child, which shares the listener's module
		/// instead of looking one up on a node. Keying ConnectionInfo on Tcp rather than Stream
		/// gives the same result, because SetSocketParams only allows Stream together with Tcp.
		/// </summary>
		private NetSimSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, ISocketModule module)
		{
			incomingData = Queue.Synchronized(new Queue());
			incomingOutOfBandData = Queue.Synchronized(new Queue());
			owningModule = module;
			id = GetNextID();
			SetSocketParams(addressFamily, socketType, protocolType);
			if (protocolType == ProtocolType.Tcp)
			{
				connectionInfo = new ConnectionInfo(this);
				incomingConnectionRequests = Queue.Synchronized(new Queue());
			}
			owningModule.RegisterNewSocket(this);
			Simulator.GetInstance().StopEvent += new Simulator.StopEventDelegate(SimulatorStopEventHandler);
		}

		/// <summary>
		/// Only InterNetwork is accepted. Udp requires Dgram and Tcp requires Stream, while
		/// Unspecified is inferred from the type; for example (InterNetwork, Stream, Unspecified)
		/// is stored as Tcp. Every other combination throws WSAENETDOWN before any field is set.
		/// </summary>
		private void SetSocketParams(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
		{
			bool error = false;
			switch (addressFamily)
			{
				case AddressFamily.InterNetwork:
					switch (protocolType)
					{
						case ProtocolType.Udp:
							if (socketType != System.Net.Sockets.SocketType.Dgram) 
								error = true;
							break;
						case ProtocolType.Tcp:
							if (socketType != System.Net.Sockets.SocketType.Stream) 
								error = true;
							break;
						case ProtocolType.Unspecified:
							switch (socketType)
							{
								case System.Net.Sockets.SocketType.Stream: protocolType = ProtocolType.Tcp; break;
								case System.Net.Sockets.SocketType.Dgram: protocolType = ProtocolType.Udp; break;
								case System.Net.Sockets.SocketType.Raw: error = true; break;
								default: error = true; break;
							}
							break;
						default:
							error = true;
							break;
					}
					break;
				default:
					error = true;
					break;
			}
			if (error) throw new SocketException(WSAENETDOWN);
			this.addressFamily = addressFamily;
			this.socketType = socketType;
			this.protocolType = protocolType;
		} 

		/// <summary>
		/// The hash is the unique ID, so sockets hash apart even when their end points match.
		/// </summary>
		public override int GetHashCode()
		{
			return ID;
		}

		#region Socket I/O
		/// <summary>
		/// Only a bound TCP socket in the Listen state may accept. A non-blocking listener with no
		/// pending request throws rather than returning null.
		/// </summary>
		public NetSimSocket Accept()
		{
			ConnectQueueEntry nextEntry = null;
			if (closed) throw new ObjectDisposedException(GetType().FullName); 
			if (ProtocolType != ProtocolType.Tcp) throw new SocketException(WSAENETDOWN);
			if (CInfo.CurrentState != ConnectionInfo.State.Listen) throw new SocketException(WSAENETDOWN);
			if (this.LocalEndPoint == null) throw new InvalidOperationException("Socket is not bound, call Bind() first");

			// Loops because another thread can dequeue the request between the Count check and the
			// lock; the thread that loses that race goes back to waiting.
			while (nextEntry == null)
			{
				if (incomingConnectionRequests.Count == 0)
				{
					if (blocking)
					{
						// Reset before waiting so an earlier Set cannot make WaitOne return at
						// once, then check the count again, so that a request queued and signalled
						// before the Reset is not missed.
						waitForConnect.Reset();
						if (incomingConnectionRequests.Count == 0) waitForConnect.WaitOne();
					}
					else
					{
						throw new SocketException(WSAENETDOWN);
					}
				}

				lock (incomingConnectionRequests.SyncRoot)
				{
					if (incomingConnectionRequests.Count > 0)
					{
						nextEntry = (ConnectQueueEntry)incomingConnectionRequests.Dequeue();
					}
				}
			}
			// The returned child was built by NewConnectionRequest, already in SynRecvd and marked
			// connected.
			return nextEntry.Socket;
		}

		/// <summary>
		/// Carries a Begin call's arguments to the thread-pool worker, together with the result
		/// object the worker fills.
		/// </summary>
		internal class AsyncIOState
		{
			public byte[] Buffer;
			public int Offset;
			public int Size;
			public SocketFlags SocketFlags;
			public AsyncCallback Callback;
			public IOAsyncResult AsyncResult;

			public AsyncIOState(byte[] buffer, int offset, int size, SocketFlags socketFlags,
				AsyncCallback callback, IOAsyncResult asyncResult)
			{
				this.Buffer = buffer;
				this.Offset = offset;
				this.Size = size;
				this.SocketFlags = socketFlags;
				this.Callback = callback;
				this.AsyncResult = asyncResult;
			}
		}

		/// <summary>
		/// Completion record shared between worker and End call. The worker writes
		/// BytesTransferred, EndPoint and Exception before SetCompleted, and End reads them only
		/// after it sees completion. CompletedSynchronously stays false because the work always
		/// runs on the pool.
		/// </summary>
		internal class IOAsyncResult : IAsyncResult
		{
			object state;
			bool completedSynchronously = false;
			bool isCompleted = false;
			System.Threading.ManualResetEvent waitHandle;
			public int BytesTransferred;
			public System.Net.EndPoint EndPoint;
			public Exception Exception;

			public IOAsyncResult(object state)
			{
				this.state = state;
			}

			#region IAsyncResult Members
			public object AsyncState
			{
				get { return state; }
			}

			public bool CompletedSynchronously
			{
				get { return completedSynchronously; }
			}

			/// <summary>
			/// The first read makes the event, signalled if the operation has already finished;
			/// later reads return the same event, which SetCompleted signals.
			/// </summary>
			public System.Threading.WaitHandle AsyncWaitHandle
			{
				get 
				{ 
					lock(this)
					{
						if (waitHandle == null) waitHandle = new System.Threading.ManualResetEvent(isCompleted);
						return waitHandle;
					}
				}
			}

			public bool IsCompleted
			{
				get { return isCompleted; }
			}

			/// <summary>
			/// Sets the flag and the event under the same lock as AsyncWaitHandle. A handle created
			/// concurrently is therefore either born signalled or set here, so no waiter misses
			/// completion.
			/// </summary>
			internal void SetCompleted()
			{
				lock(this)
				{
					isCompleted = true;
					if (waitHandle != null) waitHandle.Set();
				}
			}
			#endregion
		}

		/// <summary>
		/// Needs a remote end point, because it is cast and copied into the ref argument. The
		/// received sender ends up in the result, not in RemoteEndPoint. Argument checks run here,
		/// so bad input throws at the call rather than in the End call.
		/// </summary>
		public IAsyncResult BeginReceive(byte [] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			if (buffer == null) throw new ArgumentNullException("buffer", "Buffer is null.");
			if (closed) throw new ObjectDisposedException(GetType().FullName);
			if (offset < 0 || offset >= buffer.Length) throw new ArgumentOutOfRangeException("offset");
			if (size < 0 || size > buffer.Length - offset) throw new ArgumentOutOfRangeException("size");
			System.Net.IPEndPoint iEP = (System.Net.IPEndPoint)RemoteEndPoint;
			System.Net.EndPoint tempRemoteEP = new System.Net.IPEndPoint(iEP.Address, iEP.Port);
			return BeginReceiveFrom(buffer, offset, size, socketFlags, ref tempRemoteEP, callback, state);
		}

		/// <summary>
		/// Validates on the caller's thread, queues ProcessBeginReceiveFrom and returns at once.
		/// The current value of remoteEP seeds the result's EndPoint and is replaced there by the
		/// actual sender. EndReceiveFrom hands that sender back, since the ref argument itself is
		/// not updated later.
		/// </summary>
		public IAsyncResult BeginReceiveFrom(byte [] buffer, int offset, int size, SocketFlags socketFlags, ref System.Net.EndPoint remoteEP, AsyncCallback callback, object state)
		{
			if (buffer == null) throw new ArgumentNullException("buffer", "Buffer is null.");
			if (remoteEP == null) throw new ArgumentNullException("remoteEP", "Remote endpoint is null");
			if (closed) throw new ObjectDisposedException(GetType().FullName);
			if (offset < 0 || offset >= buffer.Length) throw new ArgumentOutOfRangeException("offset");
			if (size < 0 || size > buffer.Length - offset) throw new ArgumentOutOfRangeException("size");

			IOAsyncResult asyncResult = new IOAsyncResult(state);
			asyncResult.EndPoint = remoteEP;
			AsyncIOState aState = new AsyncIOState(buffer, offset, size, socketFlags, callback, asyncResult);

			ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessBeginReceiveFrom), aState);

			return asyncResult;
		}

		/// <summary>
		/// Runs on a pool thread. On a blocking socket, ReceiveFrom holds that worker until data,
		/// end of stream or the stop event wakes it. A SocketException is stored with zero bytes,
		/// for the End call to rethrow.
		/// </summary>
		void ProcessBeginReceiveFrom(object s)
		{
			AsyncIOState aState = (AsyncIOState)s;
			try
			{
				aState.AsyncResult.BytesTransferred = ReceiveFrom(aState.Buffer, aState.Offset, aState.Size, aState.SocketFlags, ref aState.AsyncResult.EndPoint);
			}
			catch (SocketException e)
			{
				aState.AsyncResult.BytesTransferred = 0;
				aState.AsyncResult.Exception = e;
			}
			// Marked complete before the callback runs, so an End call made inside the callback
			// does not block. Without a callback the caller waits in the End call.
			aState.AsyncResult.SetCompleted();
			if (aState.Callback != null) aState.Callback(aState.AsyncResult);
		}

		/// <summary>
		/// Uses this socket's remote end point; SendTo checks it on the worker.
		/// </summary>
		public IAsyncResult BeginSend(byte [] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			return BeginSendTo(buffer, offset, size, socketFlags, RemoteEndPoint, callback, state);
		}

		/// <summary>
		/// Nothing is validated here: SendTo checks the arguments on the worker, and a
		/// SocketException it raises reaches the caller only through EndSendTo.
		/// </summary>
		public IAsyncResult BeginSendTo(byte [] buffer, int offset, int size, SocketFlags socketFlags, System.Net.EndPoint remoteEP, AsyncCallback callback, object state)
		{
			IOAsyncResult asyncResult = new IOAsyncResult(state);
			asyncResult.EndPoint = remoteEP;
			AsyncIOState aState = new AsyncIOState(buffer, offset, size, socketFlags, callback, asyncResult);

			ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessBeginSendTo), aState);

			return asyncResult;
		}

		/// <summary>
		/// Follows the same order as ProcessBeginReceiveFrom: the result is filled, marked
		/// complete, and then the callback runs on the pool thread.
		/// </summary>
		void ProcessBeginSendTo(object s)
		{
			AsyncIOState aState = (AsyncIOState)s;
			try
			{
				aState.AsyncResult.BytesTransferred = SendTo(aState.Buffer, aState.Offset, aState.Size, aState.SocketFlags, aState.AsyncResult.EndPoint);
			}
			catch (SocketException e)
			{
				aState.AsyncResult.BytesTransferred = 0;
				aState.AsyncResult.Exception = e;
			}
			aState.AsyncResult.SetCompleted();
			if (aState.Callback != null) aState.Callback(aState.AsyncResult);
		}

		/// <summary>
		/// A socket binds once; a second Bind throws. The end point is stored before CheckBind
		/// because the module inspects the socket itself. If the module refuses, the end point and
		/// the Any flag are rolled back, so a later Bind can still succeed.
		/// </summary>
		public void Bind(System.Net.EndPoint localEP)
		{
			if (localEP == null) throw new System.ArgumentNullException("localEP");
			System.Net.IPEndPoint iPEndPoint = localEP as System.Net.IPEndPoint;
			if (iPEndPoint == null) throw new ArgumentException("IPEndPoint instance expected", "localEP");
			if (closed) throw new ObjectDisposedException(GetType().FullName);
			if (localEndPoint != null) throw new SocketException(WSAENETDOWN);
			if (iPEndPoint.Address.Equals(System.Net.IPAddress.Any)) boundToAny = true;
			localEndPoint = iPEndPoint;
			if (!owningModule.CheckBind(this))
			{
				this.localEndPoint = null;
				boundToAny = false;
				throw new SocketException(WSAENETDOWN);
			}
		}

		/// <summary>
		/// With keepAny, only a non-stream socket bound to IPAddress.Any is accepted. The flag is
		/// set only after Bind succeeds, and it stops SetLocalEndPoint from narrowing the address
		/// later; without keepAny this is plain Bind.
		/// </summary>
		public void Bind(System.Net.EndPoint localEP, bool keepAny)
		{
			if (!keepAny)
			{
				Bind(localEP);
				return;
			}
			System.Net.IPEndPoint iPEndPoint = localEP as System.Net.IPEndPoint;
			if (iPEndPoint == null) throw new ArgumentException("Requires an instance of IPEndPoint", "localEP");
			if (!iPEndPoint.Address.Equals(System.Net.IPAddress.Any)) throw new ArgumentException("Requires IPAddress.Any", "localEP");
			if (SocketType == SocketType.Stream) throw new InvalidOperationException("Cannot be used with connection-oriented socket");
			Bind(localEP);
			this.keepAny = true;
		}

		/// <summary>
		/// asyncSelectEvents is the set registered by AsyncSelect, and currentAsyncSelectEvents the
		/// part of it still armed. NewData and Reset fire an armed event once and disarm it, and
		/// ReceiveFrom re-arms Read or OutOfBand when its queue has been drained.
		/// </summary>
		AsyncSelectCallbackDelegate asyncSelectCallback = null;
		AsyncSelectEvent asyncSelectEvents = AsyncSelectEvent.None;
		AsyncSelectEvent currentAsyncSelectEvents = AsyncSelectEvent.None;

		/// <summary>
		/// Fires the Close notification first if it is still armed, clearing it so it cannot fire
		/// twice, then closes.
		/// </summary>
		public void Reset()
		{
			if ((currentAsyncSelectEvents & AsyncSelectEvent.Close) != AsyncSelectEvent.None)
			{
				asyncSelectCallback(this, AsyncSelectEvent.Close);
				currentAsyncSelectEvents &= ~AsyncSelectEvent.Close;
			}
			Close();
		}

		/// <summary>
		/// Marks the socket closed, hands it to the module, drops unread data and unsubscribes from
		/// the stop event. Removing a new delegate works because delegates for the same method on
		/// the same target compare equal.
		/// </summary>
		public void Close()
		{
			connected = false;
			closed = true;
			owningModule.Close(this);
			incomingData.Clear();
			incomingOutOfBandData.Clear();
			Simulator.GetInstance().StopEvent -= new Simulator.StopEventDelegate(SimulatorStopEventHandler);
		}

		/// <summary>
		/// Ends the waits of Accept, Connect and Receive, so that a thread aborted by the Stop sees
		/// its abort even when it was suspended and resumed in the wait (Mono does not end such a
		/// wait on an abort).
		/// </summary>
		private void SimulatorStopEventHandler()
		{
			waitForConnect.Set();
			waitForData.Set();
		}

		/// <summary>
		/// For Tcp, the wait is reset before the module starts the handshake, so that a reply
		/// arriving at once is not lost. Datagram connect only records the peer.
		/// </summary>
		public void Connect(System.Net.EndPoint remoteEP)
		{
			if (remoteEP == null) throw new ArgumentNullException("remoteEP");
			if (closed) throw new ObjectDisposedException(typeof(NetSimSocket).FullName);
			System.Net.IPEndPoint remoteIPEndPoint = remoteEP as System.Net.IPEndPoint;
			if (remoteIPEndPoint == null) throw new SocketException(WSAENETDOWN);

			if (ProtocolType == ProtocolType.Tcp)
			{
				if (!Blocking) throw new SocketException(WSAENETDOWN);					//We are not supporting non-blocking client connections now
				waitForConnect.Reset();
				owningModule.Connect(this, remoteIPEndPoint);
				if (!waitForConnect.WaitOne(ConnectTimeout, false)) throw new SocketException(WSAENETDOWN);   //If no response till ConnectTimeout than throw SocketException
			}
			// Reached at once for datagram sockets and, for TCP, only after ConnectCallback
			// signals; the stored peer then limits which senders NewData accepts.
			remoteEndPoint = remoteEP;
			connected = true;
		}

		/// <summary>
		/// Called when the handshake completes; releases the thread waiting in Connect.
		/// </summary>
		internal void ConnectCallback()
		{
			waitForConnect.Set();
		}

		/// <summary>
		/// Needs RemoteEndPoint set, as BeginReceive does; the sender end point that EndReceiveFrom
		/// passes back is discarded.
		/// </summary>
		public int EndReceive(IAsyncResult asyncResult)
		{
			System.Net.IPEndPoint iEP = (System.Net.IPEndPoint)RemoteEndPoint;
			System.Net.EndPoint tempRemoteEP = new System.Net.IPEndPoint(iEP.Address, iEP.Port);
			return EndReceiveFrom(asyncResult, ref tempRemoteEP);	
		}

		/// <summary>
		/// Blocks until the worker finishes, rethrows any stored exception, and passes back the
		/// sender end point and byte count. The wait handle is created only when the call actually
		/// has to wait.
		/// </summary>
		public int EndReceiveFrom(IAsyncResult asyncResult, ref System.Net.EndPoint endPoint)
		{
			IOAsyncResult aR = asyncResult as IOAsyncResult;
			if (aR == null) throw new ArgumentException("Invalid value.", "asyncResult");
			if (!aR.IsCompleted) aR.AsyncWaitHandle.WaitOne();
			if (aR.Exception != null) throw aR.Exception;
			endPoint = aR.EndPoint;
			return aR.BytesTransferred;
		}

		public int EndSend(IAsyncResult asyncResult)
		{
			return EndSendTo(asyncResult);
		}

		/// <summary>
		/// Works as EndReceiveFrom does, but returns no end point.
		/// </summary>
		public int EndSendTo(IAsyncResult asyncResult)
		{
			IOAsyncResult aR = asyncResult as IOAsyncResult;
			if (aR == null) throw new ArgumentException("Invalid value.", "asyncResult");
			if (!aR.IsCompleted) aR.AsyncWaitHandle.WaitOne();
			if (aR.Exception != null) throw aR.Exception;
			return aR.BytesTransferred;
		}

		/// <summary>
		/// Only the Socket level is answered: SendBuffer gives OptSendBuffer, and Type gives 1 to 5
		/// for Stream, Dgram, Raw, Rdm and Seqpacket. Any other level or name yields null, which
		/// the byte-array overloads turn into a SocketException.
		/// </summary>
		public object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
		{
			switch (optionLevel)
			{
				case SocketOptionLevel.Socket:
					switch (optionName)
					{
						case SocketOptionName.SendBuffer:
							return OptSendBuffer;
						case SocketOptionName.Type:
							switch (SocketType)
							{
								case SocketType.Stream:
									return 1;
								case SocketType.Dgram:
									return 2;
								case SocketType.Raw:
									return 3;
								case SocketType.Rdm:
									return 4;
								case SocketType.Seqpacket:
									return 5;
							}
							break;
					}
					break;
			}
			return null;
		}

		public void GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
		{
			object val = GetSocketOption(optionLevel, optionName);
			// The int is swapped to network order and then written high byte first, which gives
			// host order: on a little-endian machine 65536 gives the bytes 00 00 01 00.
			// Buffers shorter than four bytes are left unchanged without error, and a null option
			// value throws.
			if (val is int)
			{
				if (optionValue.Length >= 4)
				{
					int v = (int)val;
					v = System.Net.IPAddress.HostToNetworkOrder(v);
					optionValue[3] = (byte)(v & 0xFF);
					v >>= 8;
					optionValue[2] = (byte)(v & 0xFF);
					v >>= 8;
					optionValue[1] = (byte)(v & 0xFF);
					v >>= 8;
					optionValue[0] = (byte)(v & 0xFF);
				}
			}
			else throw new SocketException(WSAENETDOWN);
		}

		/// <summary>
		/// Allocates optionLength bytes and fills them; with a length under four, an int option
		/// comes back as all zero bytes.
		/// </summary>
		public byte[] GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionLength)
		{
			byte[] val = new byte[optionLength];
			GetSocketOption(optionLevel, optionName, val);
			return val;
		}

		/// <summary>
		/// Moves a bound TCP socket from Closed to Listen; any other state, or an unbound or
		/// non-TCP socket, throws.
		/// </summary>
		public void Listen(int backlog)
		{
			if (closed) throw new ObjectDisposedException(GetType().FullName);
			if (ProtocolType != ProtocolType.Tcp) throw new SocketException(WSAENETDOWN);
			if (LocalEndPoint == null) throw new SocketException(WSAENETDOWN);
			if (CInfo.CurrentState != ConnectionInfo.State.Closed) throw new SocketException(WSAENETDOWN);
			CInfo.CurrentState = ConnectionInfo.State.Listen;
		}

		public int Receive(byte [] buffer)
		{
			return Receive(buffer, 0, buffer.Length, SocketFlags.None);
		}

		public int Receive(byte [] buffer, SocketFlags socketFlags)
		{
			return Receive(buffer, 0, buffer.Length, socketFlags);
		}

		public int Receive(byte [] buffer, int size, SocketFlags socketFlags)
		{
			return Receive(buffer, 0, size, socketFlags);
		}

		/// <summary>
		/// Requires a remote end point. The Any:0 placeholder only satisfies ReceiveFrom's
		/// IPEndPoint check: TCP swaps in RemoteEndPoint, and for datagram sockets NewData has
		/// already filtered senders through ShouldAcceptFrom.
		/// </summary>
		public int Receive(byte [] buffer, int offset, int size, SocketFlags socketFlags)
		{
			if (RemoteEndPoint == null) throw new SocketException(WSAENETDOWN);
			System.Net.EndPoint tempR = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
			return ReceiveFrom(buffer, offset, size, socketFlags, ref tempR);
		}

		public int ReceiveFrom(byte [] buffer, ref System.Net.EndPoint remoteEP)
		{
			return ReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remoteEP);
		}

		public int ReceiveFrom(byte [] buffer, SocketFlags socketFlags, ref System.Net.EndPoint remoteEP)
		{
			return ReceiveFrom(buffer, 0, buffer.Length, socketFlags, ref remoteEP);
		}

		public int ReceiveFrom(byte [] buffer, int size, SocketFlags socketFlags, ref System.Net.EndPoint remoteEP)
		{
			return ReceiveFrom(buffer, 0, size, socketFlags, ref remoteEP);
		}

		/// <summary>
		/// Copies from the head entry of the normal queue, or with OutOfBand the out-of-band queue,
		/// and sets remoteEP to that entry's sender. Returns 0 only when a connection's receive
		/// side has ended and the queue is empty. With no data, a blocking socket waits on
		/// waitForData and a non-blocking one throws.
		/// </summary>
		public int ReceiveFrom(byte [] buffer, int offset, int size, SocketFlags socketFlags, ref System.Net.EndPoint remoteEP)
		{
			System.Net.IPEndPoint endPoint = remoteEP as System.Net.IPEndPoint;
			// For TCP the caller's end point is ignored and the connected peer is used, which must
			// exist with the socket connected.
			if (ProtocolType == ProtocolType.Tcp)
			{
				endPoint = RemoteEndPoint as System.Net.IPEndPoint;
				if (endPoint == null || !connected) throw new SocketException(WSAENETDOWN);
			}
			if (buffer == null) throw new ArgumentNullException("buffer");
			if (remoteEP == null) throw new ArgumentNullException("remoteEP");
			// An empty buffer is always rejected, since offset must be below buffer.Length even
			// when size is 0.
			if (offset < 0 || offset >= buffer.Length) throw new ArgumentOutOfRangeException("offset");
			if (size < 0 || size > buffer.Length - offset) throw new ArgumentOutOfRangeException("size");
			if (endPoint == null) throw new ArgumentException("IPEndPoint expected", "remoteEP");
			if (closed) throw new ObjectDisposedException(GetType().FullName);
			if (LocalEndPoint == null) throw new SocketException(WSAENETDOWN);
			Queue queue = incomingData;
			if ((socketFlags & SocketFlags.OutOfBand) != 0) queue= incomingOutOfBandData;
			//We need synchronization over incomingData because it is also accessed from another thread (Network)		
			
			DataQueueEntry entry;
			// These copies are taken under the lock because the entry's own Offset and Length are
			// advanced in place, and the bytes are copied later, outside the lock.
			int entryOffset;
			int length;
			int rest;
			while(true)
			{
				if (queue.Count == 0)
				{
					// While data is still queued, the end of the stream is not reported; once the
					// queue is empty, every call returns 0 and fires a registered Close
					// notification again.
					if (CInfo != null && CInfo.ReceiveEnd)
					{
						//We issue Close event before returning 0 (end of data)
						if ((this.asyncSelectEvents & AsyncSelectEvent.Close) != 0) asyncSelectCallback(this, AsyncSelectEvent.Close);
						return 0;
					}
					if (blocking)
					{
						bool reset = false;
						lock(queue.SyncRoot)
						{
							//we have to check Count once again, since we were outside of lock,
							//a NewData event may happened, so if we won't check Count, the newly arrived
							//data may get lost
							if (queue.Count == 0) 
							{
								// Reset inside the lock so a NewData Set that happens after this
								// check still wakes the WaitOne below; the end of data is checked
								// after the Reset, so that its Set is not lost either.
								waitForData.Reset();
								reset = !(CInfo != null && CInfo.ReceiveEnd);
							}
						}
						// Woken by NewData or by the stop event, after which the loop checks the
						// queue and ReceiveEnd again.
						if (reset) waitForData.WaitOne();
					}
					else
					{
						throw new SocketException(WSAENETDOWN);
					}
				}
				else
				{
					lock(queue.SyncRoot)
					{
						//Test is necessary because someone (another thread) could removed a pending message from
						//incomingData. If we wouldn't issue a test, we have crashed on queue.Peek() method
						if(queue.Count > 0)
						{
							entry = (DataQueueEntry)queue.Peek();
							entryOffset = entry.Offset;
							// The entry is updated in place under the lock. Peek leaves it as it
							// is, so a later read gets the peeked bytes again.
							length = Math.Min(entry.Length, size);
							// Example: a 100-byte entry read with size 40 gives length 40 and rest
							// 60. On a stream socket the entry moves to Offset 40, Length 60 and
							// stays queued for the next read. On a datagram socket it is dequeued,
							// so the other 60 bytes are gone.
							rest = entry.Length - length;
							if ((socketFlags & SocketFlags.Peek) == 0)
							{
								entry.Offset += length;
								entry.Length = rest;
								if (rest == 0 || SocketType == SocketType.Dgram) queue.Dequeue();
							}
						
							break;
						}
					}
				}
			}
			// These notifications run before the bytes reach buffer. If more data remains, Read
			// fires now; otherwise it is re-armed so the next NewData fires it. Out-of-band
			// follows the same rule whichever queue was read.
			if (queue == incomingData && (this.asyncSelectEvents & AsyncSelectEvent.Read) != 0)
				if (queue.Count > 0) this.asyncSelectCallback(this, AsyncSelectEvent.Read);
				else currentAsyncSelectEvents |= asyncSelectEvents & AsyncSelectEvent.Read;
			if ((this.asyncSelectEvents & AsyncSelectEvent.OutOfBand) != 0)
				if (incomingOutOfBandData.Count > 0) this.asyncSelectCallback(this, AsyncSelectEvent.OutOfBand);
				else currentAsyncSelectEvents |= asyncSelectEvents & AsyncSelectEvent.OutOfBand;
	
			Buffer.BlockCopy(entry.Data, entryOffset, buffer, offset , length);
			remoteEP = entry.RemoteEP;
			// An oversized datagram is still copied up to size and removed, then reported by a
			// SocketException instead of a count; in the example above, buffer holds the first 40
			// bytes when the exception is thrown.
			if (rest > 0 && (SocketType == SocketType.Dgram || SocketType == SocketType.Rdm))
			{
				throw new System.Net.Sockets.SocketException(WSAENETDOWN);
			}
			return length;
		}

		/// <summary>
		/// Polls rather than waits. Each pass checks every remaining socket and moves ready ones
		/// out of the caller's lists; the loop stops after the first pass that finds one, or once
		/// the simulator clock reaches the timeout, sleeping 1 ms between passes. On return each
		/// non-null list holds only its ready sockets, possibly none, and all lists null or empty
		/// throw ArgumentNullException.
		/// </summary>
		public static void Select(IList checkRead, IList checkWrite, IList checkError, int microSeconds)
		{
			if ((checkRead == null || checkRead.Count == 0) && (checkWrite == null || checkWrite.Count == 0) && (checkError == null || checkError.Count == 0)) throw new System.ArgumentNullException();
			ArrayList readyToRead = new ArrayList();
			ArrayList readyToWrite = new ArrayList();
			ArrayList readyToReset = new ArrayList();
			// Starts so high that an idle wait ends only through the timeout. Any hit drops it to
			// zero, and the loop breaks after that pass is complete, so all three lists are
			// checked before returning.
			int remaining = int.MaxValue;
			const int smallTimeslice = 0;
			// The delay handed to the simulator timer is ten times microSeconds; for example, 500
			// gives 5000.
			long timeout = Simulator.Timer.GetTimeAfterDelay(10L * (long)microSeconds);
			while (true)
			{
				if (checkRead != null) 
				{
					// i advances only when the current socket stays, because RemoveAt shifts the
					// next socket into slot i.
					for (int i = 0; i < checkRead.Count; )
					{
						NetSimSocket socket = (NetSimSocket)checkRead[i]; 
						if (socket.CheckSelectRead())
						{
							readyToRead.Add(socket);
							checkRead.RemoveAt(i);
							if (remaining > smallTimeslice) remaining = smallTimeslice;
						}
						else i++;
					}
				}
				if (checkWrite != null)
				{
					for (int i = 0; i < checkWrite.Count; )
					{
						NetSimSocket socket = (NetSimSocket)checkWrite[i]; 
						if (socket.CheckSelectWrite())
						{
							readyToWrite.Add(socket);
							checkWrite.RemoveAt(i);
							if (remaining > smallTimeslice) remaining = smallTimeslice;
						}
						else i++;
					}
				}
				if (checkError != null)
				{
					for (int i = 0; i < checkError.Count; )
					{
						NetSimSocket socket = (NetSimSocket)checkError[i]; 
						if (socket.CheckSelectError())
						{
							readyToReset.Add(socket);
							checkError.RemoveAt(i);
							if (remaining > smallTimeslice) remaining = smallTimeslice;
						}
						else i++;
					}
				}
				if (remaining == 0) 
				{
					break;
				}
				if (remaining > smallTimeslice && timeout <= Simulator.Timer.Now)
				{
					break;
				}
				System.Threading.Thread.Sleep(1);
				remaining--;
			}
			if (checkRead != null)
			{
				checkRead.Clear();
				foreach (object o in readyToRead) checkRead.Add(o);
			}
			if (checkWrite != null)
			{
				checkWrite.Clear();
				foreach (object o in readyToWrite) checkWrite.Add(o);
			}
			if (checkError != null)
			{
				checkError.Clear();
				foreach (object o in readyToReset) checkError.Add(o);
			}
		}

		/// <summary>
		/// Readable means a pending connection on a listener, an ended receive side on a
		/// non-listening stream socket, or any queued normal data; out-of-band data does not count.
		/// </summary>
		private bool CheckSelectRead()
		{
			if (CInfo != null)
			{
				if (CInfo.CurrentState == ConnectionInfo.State.Listen)
				{
					if (incomingConnectionRequests.Count > 0) return true;
				}
				else if (CInfo.ReceiveEnd) return true;
			}
			if (incomingData.Count > 0) return true;
			return false;
		}

		/// <summary>
		/// Writable means connected and, for connection-oriented sockets, a send side that has not
		/// ended.
		/// </summary>
		private bool CheckSelectWrite()
		{
			return Connected && (CInfo == null || !CInfo.SendEnd);
		}

		/// <summary>
		/// Reports an error once the connection is back in the Closed state; it reads CInfo, which
		/// only connection-oriented sockets have.
		/// </summary>
		private bool CheckSelectError()
		{
			return CInfo.CurrentState == ConnectionInfo.State.Closed;
		}

		public int Send(byte[] buffer)
		{
			return Send(buffer, 0, buffer.Length, SocketFlags.None);
		}
		
		public int Send(byte[] buffer, SocketFlags socketFlags)
		{
			return Send(buffer, 0, buffer.Length, socketFlags);
		}

		public int Send(byte[] buffer, int size, SocketFlags socketFlags)
		{
			return Send(buffer, 0, size, socketFlags);
		}

		/// <summary>
		/// Requires a remote end point, set by Connect or by an accepted connection.
		/// </summary>
		public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			if (RemoteEndPoint == null) throw new SocketException(WSAENETDOWN);
			return SendTo(buffer, offset, size, socketFlags, RemoteEndPoint);
		}

		public int SendTo(byte[] buffer, System.Net.EndPoint remoteEP)
		{
			return SendTo(buffer, 0, buffer.Length, SocketFlags.None, remoteEP);
		}
		
		public int SendTo(byte[] buffer, SocketFlags socketFlags, System.Net.EndPoint remoteEP)
		{
			return SendTo(buffer, 0, buffer.Length, socketFlags, remoteEP);
		}

		public int SendTo(byte[] buffer, int size, SocketFlags socketFlags, System.Net.EndPoint remoteEP)
		{
			return SendTo(buffer, 0, size, socketFlags, remoteEP);
		}

		/// <summary>
		/// Returns whatever the module's SendTo returns. For TCP the connected peer replaces the
		/// caller's end point, and sending after the send side has ended throws; remoteEP must
		/// still be non-null. As on the receive path, an empty buffer fails because offset must be
		/// below buffer.Length.
		/// </summary>
		public int SendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, System.Net.EndPoint remoteEP)
		{
			System.Net.IPEndPoint endPoint = remoteEP as System.Net.IPEndPoint;
			if (ProtocolType == ProtocolType.Tcp) 
			{
				endPoint = RemoteEndPoint as System.Net.IPEndPoint;
				if (endPoint == null || !connected) throw new SocketException(WSAENETDOWN);
				if (CInfo != null && CInfo.SendEnd) throw new SocketException(WSAENETDOWN);
			}
			if (buffer == null) throw new ArgumentNullException("buffer");
			if (remoteEP == null) throw new ArgumentNullException("remoteEP");
			if (offset < 0 || offset >= buffer.Length) throw new ArgumentOutOfRangeException("offset");
			if (size < 0 || size > buffer.Length - offset) throw new ArgumentOutOfRangeException("size");
			if (endPoint == null) throw new ArgumentException("IPEndPoint expected", "remoteEP");
			if (closed) throw new ObjectDisposedException(GetType().FullName);
            return owningModule.SendTo(this, buffer, offset, size, socketFlags, endPoint);
		}

		internal void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, IntPtr optVal, int optLen)
		{
		}

		/// <summary>
		/// Each direction is handed to the module; Both shuts down sending first, then receiving.
		/// </summary>
		public void Shutdown(SocketShutdown how)
		{
			if (how == SocketShutdown.Send || how == SocketShutdown.Both)
			{
				owningModule.ShutdownSend(this);
			}
			if (how == SocketShutdown.Receive || how == SocketShutdown.Both)
			{
				owningModule.ShutdownReceive(this);
			}
		}
		#endregion

		#region stuff for blocking sockets emulation
		/// <summary>
		/// Switches the socket to non-blocking mode, which only the Blocking setter undoes.
		/// Registering None clears the callback, and every registered event starts armed.
		/// </summary>
		public void AsyncSelect(AsyncSelectEvent events, AsyncSelectCallbackDelegate callback)
		{
			blocking = false;
			if (events != AsyncSelectEvent.None)
			{
				if (callback == null) throw new ArgumentNullException("callback", "callback shouldn't be null if some event is specified");
				this.asyncSelectCallback = callback;
			}
			else asyncSelectCallback = null;
			this.asyncSelectEvents = events;
			currentAsyncSelectEvents = events;
		}
		public delegate void AsyncSelectCallbackDelegate(NetSimSocket s, AsyncSelectEvent e);
		/// <summary>
		/// Starts signalled; ReceiveFrom resets it before waiting, and both NewData and the stop
		/// handler set it.
		/// </summary>
		internal ManualResetEvent waitForData = new ManualResetEvent(true);
		#endregion

		/// <summary>
		/// Fills in only the wildcard parts of the local end point, an Any address or port 0.
		/// Example: Any:0 given (A, 1025) becomes A:1025, while B:80 stays B:80. A null address, or
		/// keepAny, keeps the address as Any.
		/// </summary>
		public void SetLocalEndPoint(System.Net.IPAddress address, ushort port)
		{
			if (address == null || keepAny) address = System.Net.IPAddress.Any;
			if (localEndPoint == null) localEndPoint = new System.Net.IPEndPoint(address, port);
			else
			{
				System.Net.IPEndPoint oldPoint = (System.Net.IPEndPoint)localEndPoint;
				System.Net.IPAddress newAddress = oldPoint.Address;
				int newPort = oldPoint.Port;
				bool change = false;
				if (oldPoint.Address.Equals(System.Net.IPAddress.Any)) 
				{
					newAddress = address;
					change = true;
				}
				if (oldPoint.Port == 0)
				{
					newPort = port;
					change = true;
				}
				if (change) localEndPoint = new System.Net.IPEndPoint(newAddress, newPort);
			}
		}

		/// <summary>
		/// Fills the remote end point by the same rule, without the keepAny override; with none
		/// stored, the given pair is taken as it is.
		/// </summary>
		public void SetRemoteEndPoint(System.Net.IPAddress address, ushort port)
		{
			if (remoteEndPoint == null) remoteEndPoint = new System.Net.IPEndPoint(address, port);
			else
			{
				System.Net.IPEndPoint oldPoint = (System.Net.IPEndPoint)remoteEndPoint;
				System.Net.IPAddress newAddress = oldPoint.Address;
				int newPort = oldPoint.Port;
				bool change = false;
				if (oldPoint.Address.Equals(System.Net.IPAddress.Any)) 
				{
					newAddress = address;
					change = true;
				}
				if (oldPoint.Port == 0)
				{
					newPort = port;
					change = true;
				}
				if (change) remoteEndPoint = new System.Net.IPEndPoint(newAddress, newPort);
			}
		}

		/// <summary>
		/// One received payload; Offset and Length track the unread part as stream reads consume
		/// it.
		/// </summary>
		protected class DataQueueEntry
		{
			public byte[] Data;
			public int Offset;
			public int Length;		
			public System.Net.IPEndPoint RemoteEP;

			public DataQueueEntry(byte[] data, int offset, int length, System.Net.IPEndPoint remoteEP)
			{
				this.Data = data;
				this.Offset = offset;
				this.Length = length;
				this.RemoteEP = remoteEP;
			}
		}
		
		protected class ConnectQueueEntry
		{
			public NetSimSocket Socket;
			public ConnectQueueEntry(NetSimSocket sock)
			{
				Socket = sock;
			}
		}

		/// <summary>
		/// Called for each inbound payload. Zero-length payloads, and those from senders that
		/// ShouldAcceptFrom rejects, are dropped. Setting waitForData wakes a blocked ReceiveFrom,
		/// and an armed Read or OutOfBand notification fires once on this thread, then stays
		/// disarmed until ReceiveFrom re-arms it.
		/// </summary>
		public void NewData(byte[] data, SocketFlags flags, System.Net.IPEndPoint remoteEP)
		{
			if (data.Length == 0) return;				//Empty data, we don't need it
			if (!ShouldAcceptFrom(remoteEP)) return;	//We are not interested in this packet	
			if (CInfo != null && CInfo.ReceiveEnd) Close();
			Queue queue = ((int)flags & (int)SocketFlags.OutOfBand) != 0 ? incomingOutOfBandData : incomingData;
			DataQueueEntry entry = new DataQueueEntry(data, 0, data.Length, remoteEP);
			queue.Enqueue(entry);
			waitForData.Set();
			// Only the notification matching the queue just filled is considered.
			if ((((int)flags) & (int)SocketFlags.OutOfBand) == 0 && ((currentAsyncSelectEvents & AsyncSelectEvent.Read) != 0))
			{
				asyncSelectCallback(this, AsyncSelectEvent.Read);
				currentAsyncSelectEvents &= ~AsyncSelectEvent.Read;
			}
			else if (((((int)flags) & (int)SocketFlags.OutOfBand) != 0 && (currentAsyncSelectEvents & AsyncSelectEvent.OutOfBand) != 0))
			{
				asyncSelectCallback(this, AsyncSelectEvent.OutOfBand);
				currentAsyncSelectEvents &= ~AsyncSelectEvent.OutOfBand;
			}
		}

		/// <summary>
		/// Creates the connected child for a listener. It shares the module, takes its local and
		/// remote end points from the request and starts in SynRecvd. Queuing it and then setting
		/// waitForConnect wakes Accept.
		/// </summary>
		public void NewConnectionRequest(System.Net.IPEndPoint remoteEP, System.Net.IPEndPoint localEP, uint seqNumber, ushort window)
		{
			NetSimSocket newSocket = new NetSimSocket(AddressFamily, SocketType, ProtocolType, owningModule);
			newSocket.SetLocalEndPoint(localEP.Address, (ushort)localEP.Port);
			newSocket.SetRemoteEndPoint(remoteEP.Address, (ushort)remoteEP.Port);
			newSocket.CInfo.CurrentState = ConnectionInfo.State.SynRecvd;
			// The next expected sequence number follows the SYN, which uses one number; in the
			// default unchecked context the uint sum wraps, so 4294967295 gives 0.
			newSocket.CInfo.InWindowStart = seqNumber + 1;
			newSocket.CInfo.InWindowLen = window;
			newSocket.connected = true;
			owningModule.RegisterNewSocket(newSocket);
			owningModule.Accept(newSocket);
			incomingConnectionRequests.Enqueue(new ConnectQueueEntry(newSocket));
			waitForConnect.Set();
		}

		/// <summary>
		/// With no remote end point, a stream socket accepts nothing and a datagram socket accepts
		/// everything. Otherwise the port must match, and the address must match unless it is Any;
		/// for example, a stored Any:53 accepts a sender on port 53 from any address but not one on
		/// port 54.
		/// </summary>
		private bool ShouldAcceptFrom(System.Net.IPEndPoint remoteEP)
		{
			if (RemoteEndPoint == null) 
			{
				if (this.SocketType == SocketType.Stream) return false;
				else return true;
			}
			else
			{
				System.Net.IPEndPoint rEP = (System.Net.IPEndPoint)RemoteEndPoint;
				if (rEP.Address.Equals(System.Net.IPAddress.Any) || rEP.Address.Equals(remoteEP.Address))
					if (rEP.Port == remoteEP.Port) return true;
				return false;
			}
		}
	}
}
