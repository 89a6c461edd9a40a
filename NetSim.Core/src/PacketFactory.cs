using System;

namespace NetSim.Core
{
	/// <summary>
	/// A packets source for the simulator.
	/// </summary>
	public abstract class PacketFactory
	{
		/// <summary>
		/// Gets array of packet types which this packets factory supports. Packet types should
		/// specify the Packet.NetworkLayerPacketType values or TransportLayerPacketType.
		/// </summary>
		public abstract SupportedPacket[] Supports { get; }

		public virtual Packet CreatePacket(Packet.PacketGroup group, int identification, byte[] data)
		{
			return CreatePacket(group, identification, data, 0, data.Length);
		}

		public virtual Packet CreatePacket(Packet.PacketGroup group, int identification, byte[] data, int offset)
		{
			// The length runs to the end of the data. For example, offset 2 in 10 bytes gives 8.
			return CreatePacket(group, identification, data, offset, data.Length - offset);
		}

		public abstract Packet CreatePacket(Packet.PacketGroup group, int identification, byte[] data, int offset, int len);


		/// <summary>
		/// Identification is read according to Group, for example an EtherType for NetworkLayer or
		/// a protocol number for TransportLayer.
		/// </summary>
		public struct SupportedPacket
		{
			public Packet.PacketGroup Group;
			public int Identification;

			public SupportedPacket(Packet.PacketGroup group, int id)
			{
				this.Group = group;
				this.Identification = id;
			}
			public override string ToString()
			{
				return String.Format("PacketFactory.SupportedPacket: Group = {0}; Identification = {1}", Group, Identification);
			}
		}
	}
}
