using System.Net;
using System.Net.Sockets;

namespace NetSim.Core
{
	/// <summary>
	/// Operations a socket module performs for a NetSimSocket: bind checks, connecting, sending to
	/// an endpoint, accepting, closing, shutting down either direction and registering new sockets.
	/// </summary>
	public interface ISocketModule
	{
        bool CheckBind(NetSimSocket socket);
        void Connect(NetSimSocket socket, IPEndPoint remoteEP);
		int SendTo(NetSimSocket socket, byte[] buffer, int offset, int size, SocketFlags socketFlags, IPEndPoint remoteEP);
		void Close(NetSimSocket socket);
        void RegisterNewSocket(NetSimSocket socket);
		void Accept(NetSimSocket socket);
		void ShutdownSend(NetSimSocket socket);
		void ShutdownReceive(NetSimSocket socket);
	}
}
