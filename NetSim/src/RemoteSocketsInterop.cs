/*
 * Keeps process-wide remoting state for socket calls: channel slots, a list meant for
 * RemoteSocketsManagersEntry records pairing a computer and port with a manager, and a table of
 * SocketCallbackObject instances keyed by socket number. Both public lookups check the static
 * initialized flag and call Initialize first, so callers need no separate set-up call.
 * RemoteSocketsException carries no message or data of its own; its type alone marks a failed WSA
 * call.
 */
using System;
using System.Net.Sockets;

using System.Collections;
using System.Threading;

using System.Runtime.CompilerServices;


#region Remoting
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
#endregion Remoting

using NetSim.Core;

#region RemoteSockets

namespace NetSim
{
    #region Helper Classes

    /////////////////////////////////////////////////////////////////////////////
    // Class:		RemoteSocketsManagersEntry
    // Description: This class is used to store instances of RemoteSocketsManagers
    /////////////////////////////////////////////////////////////////////////////
    public class RemoteSocketsManagersEntry
    {
        /// <summary>
        /// Stores the arguments as given with no validation, so a null computer or manager is kept
        /// as is.
        /// </summary>
        public RemoteSocketsManagersEntry(string computer, ushort port, RemoteSocketsManager manager)
        {
            this.computer = computer;
            this.port = port;
            this.manager = manager;
        }
        #region Public Fields
        public string computer;
        public ushort port;
        public RemoteSocketsManager manager;
        #endregion Public Fields
    }

    /////////////////////////////////////////////////////////////////////////////
    // Class:		RemoteSocketsException
    // Description: This class is returned when an Exception occurs during the
    //              execution of a WSA function.
    /////////////////////////////////////////////////////////////////////////////
    public class RemoteSocketsException : System.Exception
    {
        #region Constructors and Destructor
        public RemoteSocketsException()
        {
        }
        #endregion Constructors and Destructor
    }

    #endregion Helper Classes


    /////////////////////////////////////////////////////////////////////////////
    // Class:		RemoteSockets
    // Description: This class is used for remote socket calls.
    /////////////////////////////////////////////////////////////////////////////
    public partial class RemoteSockets
    {
        #region Private Static Data Members
        private static System.Runtime.Remoting.Channels.IChannel tcpChannel = null;
        private static System.Runtime.Remoting.Channels.IChannel shmChannel = null;
        private static ArrayList remoteSocketsManagers = null;
        private static AutoResetEvent remoteSocketsManagersLock;
        /// <summary>
        /// Keys are int socket numbers and values are cast to SocketCallbackObject on lookup.
        /// </summary>
        private static Hashtable callbackObjects = null;
        /// <summary>
        /// Starts signaled, so the first thread to wait passes at once; being an AutoResetEvent, it
        /// then resets and admits one waiter per signal.
        /// </summary>
        private static AutoResetEvent initializingLock = new AutoResetEvent(true);
        private static bool initialized = false;
        #endregion Private Static Data Members

        #region Public Static Methods
        public static void DeleteCallbackObject(int socket)
        {
            if (!initialized)
                Initialize();

            // Hashtable.Remove does nothing when the socket has no entry, so deleting the same
            // socket twice is harmless.
            callbackObjects.Remove(socket);
        }

        public static SocketCallbackObject GetCallbackObject(int socket)
        {
            if (!initialized)
                Initialize();

            // The Hashtable indexer yields null for an unknown socket and the cast passes null
            // through, so callers must check the result.
            return (SocketCallbackObject)callbackObjects[socket];
        }
        #endregion Public Static Methods
    }

    #endregion RemoteSockets
}
