namespace NetSim.Ethernet
{
	using System;
	using NetSim.Core;

	/// <summary>
	/// This class represents one packet data-unit for Ethernet (0/2 802.3)
	/// Ethernet data link
	/// </summary>
	public class EthFrame : Packet
	{
		EthMacAddress source;
		EthMacAddress destination;
		ushort frameType;

		public EthMacAddress Source {
			get {
				return source;
			}
		}

		public EthMacAddress Destination {
			get {
				return destination;
			}
		}

		/// <summary>
		/// Constructs a new instance of an EthFrame from an array of bytes
		/// </summary>
		/// <param name="data">Array of bytes containing the packet</param>
		/// <param name="offset">Offset which which the packet began.</param>
		/// <returns>An instance of the constructed class.</returns>
		public static EthFrame CreatePacket(byte[] data, int offset)
		{
			return new EthFrame(data, offset);
		}

		public static EthFrame CreatePacket(EthMacAddress source, EthMacAddress destination, ushort frameType, Packet higherLayerPacket)
		{
			return new EthFrame(source, destination, frameType, higherLayerPacket);
		}

		/// <summary>
		/// Initializes a new instance of an EthFrame class.
		/// Every data unit sent between the adapters is enclosed inside a data link layer data unit -
		/// the frame. This constructor interprets the passed byte array as an Ethernet II frame format
		/// and extracts the frame data which can be further used in the simulator.
		/// 
		/// The constructor also tries to interpret data following after the header parsed as an IEEE 802.3 frame
		/// format. In the case the 802.3 format is found, it is inplemented as the higher layer packet.
		/// In the case none of the formats are found, the hugher layer packet is set to null.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="offset"></param>
		protected EthFrame(byte[] data, int offset)
		{
			destination = EthMacAddress.CreateAddress(data, offset);
			offset += EthMacAddress.MacAddressLen;

			source = EthMacAddress.CreateAddress(data, offset);
			offset += EthMacAddress.MacAddressLen;

			frameType = ByteArrayList.ToUInt16(data, offset);
			offset += 2;

			// Values below 1500 are an 802.3 length, not a type; the real type follows an LLC/SNAP
			// header.
			if (frameType < EthernetAdapter.DefaultMTU) {
				byte dsap = data[offset++];
				byte ssap = data[offset++];
				byte control = data[offset++];

				// 170 in both SAP fields means SNAP; the 3 skipped bytes precede the 2-byte type.
				if (dsap == 170 && ssap == 170) {
					offset += 3;
					frameType = ByteArrayList.ToUInt16(data, offset);
					offset += 2;
				} else {
					// There is an error in the frame format.
					// Parsing the data based on this assumption would not be a good idea
					// - let's return immediately
					return;
				}
			}

			HigherLayerPacket = Simulator.GetInstance().CreatePacket(Packet.PacketGroup.NetworkLayer, frameType, data, offset);
		}

		public EthFrame(EthMacAddress source, EthMacAddress destination, ushort frameType, Packet higherLayerPacket)
		{
			this.source = source;
			this.destination = destination;
			this.frameType = frameType;
			HigherLayerPacket = higherLayerPacket;
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			buf.AddBytes(destination.GetAddressBytes());
			buf.AddBytes(source.GetAddressBytes());
			buf.AddUInt16(frameType);
		}

		protected override void AppendBytesFooter(ByteArrayList buf)
		{
		}

		protected override int BytesCount()
		{
			// 6 + 6 byte addresses plus the 2-byte type field.
			return 14;
		}

		public override Packet.PacketGroup Group { get { return Packet.PacketGroup.LinkLayer; } }
		/// <summary>
		/// Must match the identification 1 accepted by EthernetPacketFactory.
		/// </summary>
		public override int Type { get { return 0x0001; } }

		public override string ToString()
		{
			return String.Format("EthFrame (src:{0}, dst:{1})", Source, Destination);
		}
	}

	public class EthernetPacketFactory : PacketFactory
	{
		public override Packet CreatePacket(Packet.PacketGroup group, int identification, byte[] data, int offset, int len)
		{
			if (group != Packet.PacketGroup.LinkLayer || identification != 1)
				throw new PacketCreationException(String.Format("Packet group number '{0}' and type '{1}' is not supported by EthernetPacketFactory", group, identification));

			return EthFrame.CreatePacket(data, offset);
		}

		public override SupportedPacket[] Supports {
			get {
				SupportedPacket[] ret = new SupportedPacket[1];
				ret[0] = new SupportedPacket(Packet.PacketGroup.LinkLayer, 1);
				return ret;
			}
		}
	}
}
