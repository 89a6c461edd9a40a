using System.Xml;

namespace NetSim.Core
{
	/// <summary>
	/// Base class for protocol-specific settings for the MAC layer. These settings are specific
	/// for each Mac protocol and also dependant on the network cards (i.e. NICs) used. <para></para>
	/// <b>IMPORTANT:</b> The MAC protocol and the settings are dependant only on the NICs, thus
	/// the exact protocol implementation must know the concrete NIC type and do a thourough
	/// protocol settings checking at WakeUp and TrySending.
	/// </summary>
	/// <seealso cref="NetSim.Core.AdapterMacModule"/>
	/// <seealso cref="NetSim.Core.AdapterMacProtocol"/>
	public abstract class ProtocolSettings
	{
		/// <summary>
		/// The default ignores the settings node. Protocols that have settings override it.
		/// </summary>
		public virtual void Configure(XmlNode settingsNode) {}
		

		/// <summary>
		/// Checks whether this node can send a packet to the specified address.
		/// </summary>
		/// <param name="address">The destination address.</param>
		/// <returns></returns>
		public abstract bool CanSendPacketTo(NetworkAddress address);

		/// <summary>
		/// Determines whether a packet with the specified address should be
		/// received by this node.
		/// </summary>
		/// <param name="address">The address to check.</param>
		/// <param name="localAddress">Local node address which should receive the packet.</param>
		/// <returns></returns>
		public abstract bool ShouldReceive(NetworkAddress address, out NetworkAddress localAddress);

		/// <summary>
		/// Get the network address of the node with these protocol settings.
		/// Must return the network address this node listens on.
		/// </summary>
		public abstract NetworkAddress Address { get; }
	}
}
