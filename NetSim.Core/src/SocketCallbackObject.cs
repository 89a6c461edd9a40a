/*
 * Receives completion calls from RemoteSocketsManager and passes them to static delegates. For
 * each operation the client stores a state object under a key with SetPendingReceive or
 * SetPendingSend. The matching callback removes that state and hands it, with the data or byte
 * count, to the delegate. If a key was not stored before its completion arrives, the delegate gets
 * null state. The delegates are shared by every instance; the hash value set by SetHashCode
 * identifies this instance to the async-select delegate.
 */
using System;
using System.Runtime.Remoting;
using System.Collections;

namespace NetSim.Core
{
    public class SocketCallbackObject : MarshalByRefObject
    {
        public void Test() { i = 1; }
		public int i = 0;
		
		public SocketCallbackObject()
        {
			// Synchronized: completions arrive on remoting threads while the client registers more.
			pendingRecvOperations = Hashtable.Synchronized(new Hashtable());
			pendingSendOperations = Hashtable.Synchronized(new Hashtable());
        }

        public void SetHashCode(int hash)
        {
            this.hash = hash;
        }

        public void SetPendingReceive(int key, Object state)
        {
            pendingRecvOperations[key] = state;
        }

        public void SetPendingSend(int key, Object state)
        {
            pendingSendOperations[key] = state;
        }

        public void RecvCallback(int key, byte[] data, int bytesTransfered)
        {
            Object state = pendingRecvOperations[key];
            pendingRecvOperations.Remove(key);
            
            // The static setters must have supplied each delegate before any completion arrives.
            wrapperReceiveDlg(data, bytesTransfered, state);
		}

        public void SendCallback(int key, int bytesTransfered)
        {
            Object state = pendingSendOperations[key];
            pendingSendOperations.Remove(key);

            wrapperSendDlg(bytesTransfered, state);
        }

        public void AsyncSelectCallback(IntPtr hWnd, uint wMsg, AsyncSelectEvent events)
        {
            wrapperAsyncSelectDlg(hash, hWnd, wMsg, events);
        }

        public override object InitializeLifetimeService() 
        {
            return null;
        }
        
        /// <summary>
        /// Passed as the first argument to the async-select delegate so it can tell instances
        /// apart; it stays 0 until SetHashCode is called.
        /// </summary>
        private int hash;

		private Hashtable pendingRecvOperations;
		private Hashtable pendingSendOperations;

		private static WrapperReceiveDelegate wrapperReceiveDlg;
		private static WrapperSendDelegate wrapperSendDlg;
        private static WrapperAsyncSelectDelegate wrapperAsyncSelectDlg;

		public static void SetWrapperReceiveDelegate(WrapperReceiveDelegate dlg)
		{
			wrapperReceiveDlg = dlg;
		}

		public static void SetWrapperSendDelegate(WrapperSendDelegate dlg)
		{
			wrapperSendDlg = dlg;
		}

        public static void SetWrapperAsyncSelectDelegate(WrapperAsyncSelectDelegate dlg)
        {
            wrapperAsyncSelectDlg = dlg;
        }
    }


}
