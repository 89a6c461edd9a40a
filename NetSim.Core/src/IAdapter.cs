namespace NetSim.Core
{
	/// <summary>
	/// A node's network adapter, attached to at most one link.
	/// </summary>
	public interface IAdapter : IStructureObject
	{
		string Name { get; set; }
		
		Link Link { get; set; }
		
		int MTU { get; }

		void Configure(string configPath);

		/// <summary>
		/// This method is called by Link to send a packet through this adapter
		/// </summary>
		void SendPacket(PacketInfo pi);

		/// <summary>
		/// This method should be called by implementations of Link to push the adapter a received packet
		/// </summary>
		void ReceivePacket(Packet p);

		/// <summary>
		/// This method should be called by implementations of Link to inform the adapter that the packet was not sent.
		/// </summary>
		void PacketSendingFailed(Packet p, bool retry);

        void SetNode(Node node);
		
		/// <summary>
		/// On true, the out parameter holds this machine's address to use for reaching the given
		/// address.
		/// </summary>
		bool CanReach(NetworkAddress address, out NetworkAddress thisMachineAddress);

		bool IsLocalAddress(NetworkAddress address);

		/// <summary>
		/// On true, the out parameter holds the local address that matched.
		/// </summary>
		bool ShouldReceive(NetworkAddress address, out NetworkAddress localAddress);
	}
}
