namespace NetSim.Library.Modules
{
	using System;
	using System.Collections;
	using System.Net;
	using System.Runtime.CompilerServices;
	using NetSim.Library;
	using NetSim.Core;
	using IPAddress = NetSim.Library.IPAddress;

	/// <summary>
	/// Collection of active sockets.
	/// </summary>
	public class SocketCollection
	{
		/// <summary>
		/// Find the socket in the collection by the remote and local settings.
		/// </summary>
		/// <param name="remoteAddress">Remote node IP address to look for.</param>
		/// <param name="remotePort">Remote port to look for.</param>
		/// <param name="localAddress">Local IP address to look for.</param>
		/// <param name="localPort">Local port number to look for. If this is set to 0 all sockets with specified remote settings will be searched.</param>
		/// <returns>Found socket.</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public NetSimSocket Get(IPAddress remoteAddress, UInt16 remotePort, IPAddress localAddress, UInt16 localPort)
		{
			// An exact match on all four values returns at once; otherwise the last socket that
			// fits with wildcards wins, so with several candidates the later one in hashtable
			// order is returned. A zero local or remote port in the query matches any port.
			NetSimSocket retSocket = null;

			foreach (DictionaryEntry entry in sockets)
			{	// Find the matching socket
				NetSimSocket socket = (NetSimSocket) entry.Value;
				IPEndPoint localEP = (IPEndPoint) socket.LocalEndPoint;
				IPEndPoint remoteEP = (IPEndPoint) socket.RemoteEndPoint;

				// A null endpoint or an Any address on the socket side counts as a wildcard for
				// the "fit" checks, but never for the exact "match" checks.
				bool localIPMatch = localEP != null && localEP.Address.Equals(localAddress.ToSystemIPAddress()),
					localIPFit = localIPMatch || socket.BoundToAny || localEP == null || localEP.Address.Equals(System.Net.IPAddress.Any),
					localPortMatch = (localEP == null) || (localEP.Port == localPort),
					remoteIPMatch = (remoteEP != null) && remoteEP.Address.Equals(remoteAddress.ToSystemIPAddress()),
					remoteIPFit = remoteIPMatch || (remoteEP == null) || (remoteEP.Address.Equals(System.Net.IPAddress.Any)),
					remotePortMatch = (remoteEP == null) || (remoteEP.Port == remotePort);
				if (localIPMatch && localPortMatch && remoteIPMatch && remotePortMatch)
					return socket;
				if (localIPFit)
					if (localPort == 0 || localPortMatch)
						if (remoteIPFit)
							if (remotePort == 0 || remotePortMatch)
								retSocket = socket;
			}

			return retSocket;
		}

		/// <summary>
		/// Find the listening socket in the collection by local settings.
		/// </summary>
		/// <param name="localAddress">Local IP address to look for.</param>
		/// <param name="localPort">Local port number to look for.</param>
		/// <returns>Found socket.</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public NetSimSocket Get(IPAddress localAddress, UInt16 localPort)
		{
			NetSimSocket retSocket = null;
			foreach (DictionaryEntry entry in sockets)
			{	// Find the matching socket
				NetSimSocket socket = (NetSimSocket) entry.Value;
				IPEndPoint localEP = (IPEndPoint) socket.LocalEndPoint;

				// The port must always match; only the address may be a wildcard.
				if (localEP != null && localEP.Port == localPort)
				{
					// An exact address or a socket bound to Any wins at once; a socket flagged
					// BoundToAny with another address is only kept as a fallback.
					if (localEP.Address.Equals(localAddress.ToSystemIPAddress()) || localEP.Address.Equals(System.Net.IPAddress.Any))
						return socket;
					else
						if (socket.BoundToAny)
						retSocket = socket;
				}
			}

			return retSocket;
		}

		/// <summary>
		/// Insert a socket into the collection.
		/// </summary>
		/// <param name="socket">Socket to insert.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Insert(NetSimSocket socket)
		{
			// The socket is both key and value, so inserting the same socket twice keeps one
			// entry.
			sockets[socket] = socket;

			// Once a socket actually holds its local port, the reservation is dropped because the
			// socket itself now blocks the port in ContainsLocalPort.
			if (socket.LocalEndPoint is IPEndPoint) // Release the high port
			{
				UInt16 port = (UInt16)((IPEndPoint)socket.LocalEndPoint).Port;
				if (port != 0 && reservedPorts.Contains(port))
					reservedPorts.Remove(port);
			}
		}
		
		/// <summary>
		/// Remove a socket from the collection.
		/// </summary>
		/// <param name="socket">Socket to remove.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Remove(NetSimSocket socket)
		{
			sockets.Remove(socket);
		}

		/// <summary>
		/// Indicates whether the collection of active sockets contains the specified local port number.
		/// </summary>
		/// <param name="port">Port number to look for.</param>
		/// <param name="excludeSocket">Socket to exclude from search (this socket was taking port number before and now wants to find out whether it is already in the list when it is switching to this port number).</param>
		/// <returns>True if the port number is reserved or used by a socket.</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool ContainsLocalPort(UInt16 port, NetSimSocket excludeSocket)
		{
            // Reserved ports count as taken even when no socket uses them yet.
            if (reservedPorts.Contains(port))
                return true;

			foreach (DictionaryEntry entry in sockets)
			{	// find the local port in ports allocated by sockets
				NetSimSocket socket = (NetSimSocket) entry.Value;
				// Lets a socket that is moving to a new port skip its own current entry, so it
				// does not collide with itself.
				if (excludeSocket != null && socket.Equals(excludeSocket))
					continue;			// we want to exclude the socket from search

				IPEndPoint ipEP = (IPEndPoint)socket.LocalEndPoint;
				if (ipEP != null && ipEP.Port == port)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Reserve a port so that other sockets does not allocate it.
		/// </summary>
		/// <param name="port">Port, whose number should be excluded from pool (should be only low port numbers>=1024).</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ReserveLocalPortNumber(UInt16 port)
		{
			// Repeated reservations of one port are harmless; the entry is simply overwritten.
			reservedPorts[port] = true;
		}

		/// <summary>
		/// Hash table for storing sockets used for Get() and Remove() methods.
		/// </summary>
		Hashtable sockets = new Hashtable();

		/// <summary>
		/// Port numbers used by sockets.
		/// </summary>
		Hashtable reservedPorts = new Hashtable();
	}
}
