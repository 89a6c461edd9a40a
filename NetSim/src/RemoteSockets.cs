using System;
using System.Collections;
using System.Threading;

#region Remoting
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
#endregion Remoting

using NetSim.Core;

namespace NetSim
{
    public partial class RemoteSockets
    {
        #region Public Static Methods
        /// <summary>
        /// Sets up the process-wide state once: a TCP channel that also listens, so the simulator
        /// can call the SocketCallbackObjects back, and the tables of managers and callbacks.
        /// The channel advertises this machine by name, which the simulator resolves to an
        /// address it can reach.
        /// </summary>
        public static void Initialize()
        {
            initializingLock.WaitOne();
            try
            {
                if (initialized)
                    return;

                BinaryServerFormatterSinkProvider serverProv = new BinaryServerFormatterSinkProvider();
                serverProv.TypeFilterLevel = TypeFilterLevel.Full;

                IDictionary properties = new Hashtable();
                properties["name"] = "NetSimRemoteSockets";
                properties["port"] = 0;
                properties["machineName"] = System.Net.Dns.GetHostName();
                tcpChannel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProv);
                ChannelServices.RegisterChannel(tcpChannel, false);

                remoteSocketsManagers = new ArrayList();
                remoteSocketsManagersLock = new AutoResetEvent(true);
                callbackObjects = new Hashtable();

                initialized = true;
            }
            finally
            {
                initializingLock.Set();
            }
        }

        /// <summary>
        /// Returns the manager of the simulator at computer:port, reaching it on first use. The
        /// first call has the simulator call a callback object back, so a simulator that cannot
        /// be reached either way comes out as ApplicationException and is not cached.
        /// </summary>
        public static RemoteSocketsManager GetManager(string computer, ushort port)
        {
            if (!initialized)
                Initialize();

            remoteSocketsManagersLock.WaitOne();
            try
            {
                foreach (RemoteSocketsManagersEntry entry in remoteSocketsManagers)
                {
                    if (entry.computer == computer && entry.port == port)
                        return entry.manager;
                }

                RemoteSocketsManager manager;
                try
                {
                    string url = String.Format("tcp://{0}:{1}/{2}", computer, port, Simulator.RemoteSocketsManagerObjectName);
                    manager = (RemoteSocketsManager)Activator.GetObject(typeof(RemoteSocketsManager), url);
                    SocketCallbackObject probe = new SocketCallbackObject();
                    manager.Test(RemotingServices.Marshal(probe));
                    RemotingServices.Disconnect(probe);
                }
                catch (Exception e)
                {
                    throw new ApplicationException(String.Format("The simulator at {0}:{1} cannot be reached: {2}", computer, port, e.Message), e);
                }

                remoteSocketsManagers.Add(new RemoteSocketsManagersEntry(computer, port, manager));
                return manager;
            }
            finally
            {
                remoteSocketsManagersLock.Set();
            }
        }
        #endregion Public Static Methods
    }
}
