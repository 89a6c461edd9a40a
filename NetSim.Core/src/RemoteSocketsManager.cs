/*
 * Implements socket calls for remote clients on top of simulated NetSimSocket objects, each
 * attached to a virtual node. Socket and Accept create sockets and store each one, with the
 * client's unmarshalled callback object, in a table keyed by socket ID; that ID is the handle
 * returned to the client. Every later call looks the entry up by that handle. Receive and Send
 * start asynchronous operations whose completions report back through the entry's callback, tagged
 * with the client's context value. AsyncSelect forwards filtered socket events the same way.
 * Additions and removals go through a synchronized wrapper of the table, while lookups read it
 * directly.
 */
using System;
using System.Runtime.Remoting;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;


namespace NetSim.Core
{
    /// <summary>
    /// Pairs a simulated socket with the client's callback proxy, plus the window handle, message
    /// and event mask last given to AsyncSelect.
    /// </summary>
    public class SocketEntry
    {
        public SocketEntry(NetSimSocket socket, SocketCallbackObject callback)
        {
            Socket = socket;
            Callback = callback;
        }

        public NetSimSocket Socket;
        public SocketCallbackObject Callback;

        /// <summary>
        /// Holds a default value until AsyncSelect replaces it; AsyncSelectCallback masks incoming
        /// events with it.
        /// </summary>
        public AsyncSelectEvent AsyncSelectEvents = new AsyncSelectEvent();
        public IntPtr AsyncSelectHWnd;
        public uint AsyncSelectMessage;
    }

	[Serializable]
    public class RemoteSocketsManager : MarshalByRefObject
    {
        private Hashtable openSockets;
        /// <summary>
        /// A synchronized view over the same table as openSockets; Add and Remove go through it,
        /// while single-key reads use the raw table.
        /// </summary>
        private Hashtable openSocketsThreadSafe;

        public RemoteSocketsManager()
        {
            openSockets = new Hashtable();
			openSocketsThreadSafe = Hashtable.Synchronized(openSockets);
        }

        /// <summary>
        /// Closes every socket still in the table and ignores each Close failure, so one failure
        /// does not stop the others from closing.
        /// </summary>
        ~RemoteSocketsManager()
        {
            foreach (DictionaryEntry e in openSockets)
            {
                try
                {
                    ((SocketEntry)e.Value).Socket.Close();
                }
                catch (Exception) { };
			}
        }

        /// <summary>
        /// If the virtual node is unknown, logs an error and returns NetSimSocket.INVALID_SOCKET;
        /// otherwise the new socket's ID becomes the client's handle.
        /// </summary>
        public int Socket(AddressFamily addressFamily, SocketType socketType, 
						  ProtocolType protocolType, ObjRef callbackObjRef,
                          string virtualNodeName)
        {
            Node node = Simulator.GetInstance().GetNode(virtualNodeName);
			if (node == null)
			{
				Simulator.GetInstance().Events.Error(String.Format("Virtual node '{0}' doesn't exist. Cannot create socket.", virtualNodeName));
				return NetSimSocket.INVALID_SOCKET;
			}


			// The callback arrives as an ObjRef and is unmarshalled into a proxy whose calls go
			// back to the client.
			SocketCallbackObject callback = (SocketCallbackObject)RemotingServices.Unmarshal(callbackObjRef);
			
			NetSimSocket socket = new NetSimSocket(addressFamily, socketType, protocolType, node);
 
			// Hashtable.Add throws on a duplicate key, so socket IDs must be unique among open
			// sockets.
			openSocketsThreadSafe.Add(socket.ID, new SocketEntry(socket, callback));
			
			return socket.ID;
        }
		
        public void Test(ObjRef callbackObjRef)
        {
            SocketCallbackObject callback = (SocketCallbackObject)RemotingServices.Unmarshal(callbackObjRef);
            callback.Test();
        }

        public void Bind(int socket, EndPoint ep)
        {
            // Like the other handle lookups, an unknown handle yields a null entry and the member
            // access throws NullReferenceException.
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
			s.Bind(ep);
        }

        public void Listen(int socket, int backlog)
        {
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
			s.Listen(backlog);
        }

        /// <summary>
        /// The accepted socket gets its own entry and its own client-supplied callback, and the
        /// listening socket stays registered.
        /// </summary>
        public int Accept(int socket, out System.Net.EndPoint localEndPoint, ObjRef callbackObjRef)
        {
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
            NetSimSocket acceptedS = s.Accept();

            int acceptedSocket = acceptedS.ID;
			SocketCallbackObject callback = (SocketCallbackObject)RemotingServices.Unmarshal(callbackObjRef);

            openSocketsThreadSafe.Add(acceptedSocket, new SocketEntry(acceptedS, callback));
			
			localEndPoint = acceptedS.LocalEndPoint;

			return acceptedSocket;
        }

        public void GetSockOpt(int socket, SocketOptionLevel optionLevel,
								  SocketOptionName optionName, ref byte[] optionValue, 
                                  ref int optionLen)
        {
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;

			// On entry, optionLen is the requested size; it is then overwritten with the length of
			// the returned array.
			optionValue = s.GetSocketOption(optionLevel, optionName, optionLen);
            optionLen = optionValue.Length;
        }

        public void SetSockOpt(int socket, SocketOptionLevel optionLevel,
							   SocketOptionName optionName, IntPtr optionValue, int optionLen)
        {
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
            s.SetSocketOption(optionLevel, optionName, optionValue, optionLen);
        }

        public System.Net.EndPoint GetLocalEndPoint(int socket)
        {
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
            return s.LocalEndPoint;
        }

        public System.Net.EndPoint GetRemoteEndPoint(int socket)
        {
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
            return s.RemoteEndPoint;
        }

		public void Connect(int socket, EndPoint ep)
		{
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
			s.Connect(ep);
		}

		/// <summary>
		/// The entry is removed only after Close returns, so a Close that throws leaves the entry
		/// in the table.
		/// </summary>
		public void CloseSocket(int socket)
		{
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
			s.Close();
			openSocketsThreadSafe.Remove(socket);
		}

        /// <summary>
        /// Allocates a new buffer of the requested size for each call; the data reaches the client
        /// only through ReceiveCallback.
        /// </summary>
        public void Receive(int socket, int bytes, int context)
        {
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;

            byte[] data = new byte[bytes];

            // The state carries the socket ID rather than the entry, so the completion looks the
            // entry up again.
            ReceiveCallState recState
                = new ReceiveCallState(socket, data, context);

            AsyncCallback cb = new AsyncCallback(ReceiveCallback);

            s.BeginReceive(data, 0, bytes, 0, cb, recState);
        }

        internal class ReceiveCallState
        {
            public ReceiveCallState(int socketID, byte[] buffer, int context)
            {
                SocketID = socketID;
                Buffer = buffer;
                Context = context;
            }

            /// <summary>
            /// Holds the socket ID used as the table key.
            /// </summary>
            public int SocketID;
            public byte[] Buffer;
            public int Context;
        }

        /// <summary>
        /// Handles completion of BeginReceive: the byte count from EndReceive is sent to the
        /// client's RecvCallback along with the whole buffer and the context. For example, a
        /// 4096-byte buffer with 100 bytes read sends all 4096 bytes with a count of 100.
        /// </summary>
        public void ReceiveCallback(IAsyncResult result)
        {
            ReceiveCallState state = (ReceiveCallState)result.AsyncState;
			
            int bytes = 0;

            SocketEntry entry = (SocketEntry)openSockets[state.SocketID];

            try
            {
                bytes = entry.Socket.EndReceive(result);
                entry.Callback.RecvCallback(state.Context, state.Buffer, bytes);
            }
            catch (Exception e)
            {
                // Failures in EndReceive and exceptions from the client's callback both end up
                // here and are only logged; the format puts the ID first, the message second and
                // the local endpoint third.
                Simulator.GetInstance().Events.Warning(
                    String.Format("Receive operation on remote socket '{0}' with local address '{2}' failed: {1}", 
									entry.Socket.ID, e.Message, entry.Socket.LocalEndPoint));    
            }
        }

        /// <summary>
        /// Sends the first count bytes of buffer; the context is echoed back to the client through
        /// SendCallback.
        /// </summary>
        public void Send(int socket, byte[] buffer, int count, int context)
        {
            NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;

            SendCallState sendState
                = new SendCallState(socket, count, context);

            AsyncCallback cb = new AsyncCallback(SendCallback);

            s.BeginSend(buffer, 0, count, 0, cb, sendState);
        }

        internal class SendCallState
        {
            public SendCallState(int socketID, int count, int context)
            {
                SocketID = socketID;
                Count = count;
                Context = context;
            }

            public int SocketID;
            public int Count;
            public int Context;
        }

        /// <summary>
        /// Handles completion of BeginSend: the byte count from EndSend and the context go to the
        /// client's SendCallback, and any failure is logged as a warning.
        /// </summary>
        public void SendCallback(IAsyncResult result)
        {
            SendCallState state = (SendCallState)result.AsyncState;

            int bytes = 0;
            SocketEntry entry = (SocketEntry)openSockets[state.SocketID];
			try
			{
				bytes = entry.Socket.EndSend(result);
				entry.Callback.SendCallback(state.Context, bytes);
			}
			catch (Exception e)
			{ 
                Simulator.GetInstance().Events.Warning(
                    String.Format("Send operation on remote socket '{0}' with local address '{2}' failed: {1}", 
                    entry.Socket.ID, e.Message, entry.Socket.LocalEndPoint));    
			}
        }

        /// <summary>
        /// Maps client handles to sockets and runs NetSimSocket.Select. It then rewrites the three
        /// caller lists in place with the IDs left in the socket lists and returns their combined
        /// count.
        /// </summary>
        public int Select(ref ArrayList readfds, ref ArrayList writefds,
                          ref ArrayList exceptfds, int microSeconds)
        {
			Debug.Assert(readfds != null && writefds != null && exceptfds != null);

            ArrayList readsocks = new ArrayList(readfds.Count);
            ArrayList writesocks = new ArrayList(writefds.Count);
            ArrayList exceptsocks = new ArrayList(exceptfds.Count);
			ArrayList exceptInvalidsocks = new ArrayList(exceptfds.Count);

            // Unknown handles in the read and write lists are dropped, so they never appear in the
            // result.
            for (int i = 0; i < readfds.Count; i++)
            {
                SocketEntry entry = (SocketEntry)openSockets[((int)readfds[i])];
                
				if (entry != null)
					readsocks.Add(entry.Socket);
            }

            for (int i = 0; i < writefds.Count; i++)
            {
                SocketEntry entry = (SocketEntry)openSockets[((int)writefds[i])];

				if (entry != null)
					writesocks.Add(entry.Socket);
            }

            // Unknown handles in the except list are kept and appended after Select, so they are
            // always reported. For example, with except {5, 99}, only 5 open, and Select leaving 5
            // out, the result is except {99}, which adds 1 to the count.
            for (int i = 0; i < exceptfds.Count; i++)
            {
                SocketEntry entry = (SocketEntry)openSockets[((int)exceptfds[i])];

				if (entry != null) //existing socket found
					exceptsocks.Add(entry.Socket);
				else
					exceptInvalidsocks.Add(exceptfds[i]); //socket not found so take it AS-IS
            }

            // The lists are passed by reference, and whatever this call leaves in them is what the
            // client gets back.
            NetSimSocket.Select(readsocks, writesocks, exceptsocks, microSeconds);

            readfds.Clear();
            writefds.Clear();
            exceptfds.Clear();

            for (int i = 0; i < readsocks.Count; i++)
                readfds.Add(((NetSimSocket)readsocks[i]).ID);
            for (int i = 0; i < writesocks.Count; i++)
                writefds.Add(((NetSimSocket)writesocks[i]).ID);
            for (int i = 0; i < exceptsocks.Count; i++)
                exceptfds.Add(((NetSimSocket)exceptsocks[i]).ID);

			for (int i = 0; i < exceptInvalidsocks.Count; i++)
				exceptfds.Add(exceptInvalidsocks[i]);
		
            return readfds.Count + writefds.Count + exceptfds.Count;
        }

        /// <summary>
        /// Unknown handles are ignored. The window handle, message and mask are stored before the
        /// socket starts watching, so the first notification finds them set.
        /// </summary>
        public void AsyncSelect(int socket, IntPtr hWnd,
								uint wMsg, AsyncSelectEvent events)
        {
            SocketEntry entry = (SocketEntry)openSockets[socket];
            if (entry == null) 
				return; 

            entry.AsyncSelectHWnd = hWnd;
            entry.AsyncSelectMessage = wMsg;
            entry.AsyncSelectEvents = events;

            entry.Socket.AsyncSelect(events, 
                new NetSimSocket.AsyncSelectCallbackDelegate(AsyncSelectCallback));
        }

        public void AsyncSelectCallback(NetSimSocket socket, AsyncSelectEvent events)
        {
			SocketEntry entry = (SocketEntry)openSockets[socket.ID];

			if (entry == null) 
				return; 

			// Only events in the stored mask reach the client; for example, a mask of 0x1 and
			// reported events of 0x3 forward 0x1.
			events &= entry.AsyncSelectEvents;

            // Nothing is forwarded when no requested event remains or no callback is registered.
            if (events != 0 && entry.Callback != null)
				entry.Callback.AsyncSelectCallback(entry.AsyncSelectHWnd,
												   entry.AsyncSelectMessage,
												   events);
        }

		public void Shutdown(int socket, SocketShutdown how) 
		{
			NetSimSocket s = ((SocketEntry)openSockets[socket]).Socket;
			s.Shutdown(how);
		}
	
		/// <summary>
		/// A null lease means remoting never expires the manager, so its socket table and the
		/// client handles remain usable.
		/// </summary>
		public override object InitializeLifetimeService() 
		{
			return null;
		}

    }

}
