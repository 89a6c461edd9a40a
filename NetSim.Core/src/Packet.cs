using System;

namespace NetSim.Core
{
	/// <summary>
	/// A packet in the simulator.
	/// </summary>
	/// <remarks>The class is loosely based on the packet classes
	/// used in the Libpcap Packet Capture Library</remarks>
	public abstract class Packet
	{
		/// <summary>
		/// Specifies which PacketFactory produced the packet 
		/// which implements that class.
		/// Should be the only place in the whole application
		/// where explicit Packet type constructors are called.
		/// </summary>
		/// <remarks>Values are based on the ones
		/// used in the Libpcap Packet Capture Library</remarks>
		public enum LinkLayerPacketType
		{
			/// <summary>
			/// These values follow the libpcap DLT numbering, so they must not be renumbered.
			/// </summary>
			DLT_NULL      = 0x000000,
			DLT_EN10MB    = 0x000001,
			DLT_EN3MB     = 0x000002,
			DLT_AX25      = 0x000003,
			DLT_PRONET    = 0x000004, /* proNET token ring */
			DLT_CHAOS     = 0x000005, /* Chaosnet */
			DLT_IEEE802   = 0x000006,
			DLT_ARCNET    = 0x000007,
			DLT_SLIP      = 0x000008,
			DLT_PPP       = 0x000009,
			DLT_FDDI      = 0x00000A
		}

		/// <summary>
		/// The packet types. Source http://www.iana.org/assignments/arp-parameters, 
		/// http://www.iana.org/assignments/ethernet-numbers.
		/// Used for packet generation.
		/// </summary>
		public enum NetworkLayerPacketType // ethernet type codes (actually 16 bits)
		{
			/// <summary>
			/// EtherType codes. Only the low 16 bits are meaningful.
			/// </summary>
			Xerox_NS_IDP		= 0x0600,
			IP                  = 0x0800,
			X75                 = 0x0801,
			NBS                 = 0x0802,
			ECMA                = 0x0803,
			Chaosnet            = 0x0804,
			X25                 = 0x0805,
			ARP                 = 0x0806,
			XNS_Compatibility   = 0x0807,
			/// <summary>
			/// The protocol owns the whole range 0x1000 to 0x100F, but only its first code has a
			/// member here.
			/// </summary>
			Berkeley_Trailer    = 0x1000, /* 0x1000 through 0x100F */
			BBN_Simnet          = 0x5208,
			DEC_MOP_DumpLoad    = 0x6001,
			DEC_MOP_RemoteConsole=0x6002,
			DECNET_Phase4       = 0x6003,
			DEC_LAT             = 0x6004,
			DEC_1				= 0x6005,
			DEC_2				= 0x6006,
			HP_Probe            = 0x8005,
			Excelan             = 0x8010,
			ReverseARP          = 0x8035,
			DEC_LANBridge       = 0x8038,
			AppleTalk           = 0x809B,
			AppleTalk_ARP		= 0x80F3, // AARP
			IPX_SPX				= 0x8137
		}

		/// <summary>
		/// TCP/IP packet types.
		/// <see cref="http://www.iana.org/assignments/protocol-numbers"/>
		/// </summary>
		public enum TransportLayerPacketType // actually 8 bits
		{ 
			/// <summary>Internet Control Message Protocol</summary>
			ICMP = 0x01,	// 1
			/// <summary>Internet Group Management Protocol</summary>
			IGMP = 0x02,	// 2
			/// <summary>Transmission Control Protocol</summary>
			TCP  = 0x06,	// 6
			/// <summary>Exterior Gateway Protocol</summary>
			EGP  = 0x08,	// 8
			/// <summary>Interior Gateway Protocol</summary>
			IGP  = 0x09,	// 9
			/// <summary>User Datagram Protocol</summary>
			UDP  = 0x11,	// 17
		}

		public enum PacketGroup
		{
			LinkLayer,
			NetworkLayer,
			TransportLayer,
			Other,
			/// <summary>
			/// Kept last so that its value equals the number of real groups.
			/// </summary>
			_max
		}


		#region Instance Members

		/// <summary>
		/// Packet of higher layer. Example - ARP packet's higher layer is ethernet packet.
		/// </summary>
		public Packet HigherLayerPacket
		{
			get { return higherLayerPacket; }
			set { higherLayerPacket = value; }
		}
		private Packet higherLayerPacket;


		/// <summary>
		/// Returns packet bytes count. Recursively calls its higher layer packet
		/// functions. This function is used for packet generation.
		/// </summary>
		/// <returns>Number of bytes needed for the packet.</returns>
		public int GetBytesCount()
		{
			// Total size is this layer plus every layer it wraps. For example, a 14-byte layer
			// wrapping a 20-byte layer gives 34.
			int cnt = BytesCount();
			if (HigherLayerPacket != null)
				cnt += HigherLayerPacket.GetBytesCount();
			return cnt;
		}



		/// <summary>
		/// Returns packet bytes representation. Recursively starts from lowest
		/// packet level. This function is used for packet generation.
		/// </summary>
		/// <param name="buf">The ByteArrayList to fill with bytes. If the list
		/// is not empty, its contents are preserved.</param>
		public void AppendBytes(ByteArrayList buf)
		{
			// The order is header, then the wrapped layers, then footer, so an outer footer lands
			// after all inner bytes.
			AppendBytesHeader(buf);
			if (higherLayerPacket != null)
				higherLayerPacket.AppendBytes(buf);
			AppendBytesFooter(buf);
		}




		/// <summary>
		/// Returns the bytes needed for header of this packet.
		/// </summary>
		/// <returns></returns>
		protected abstract int BytesCount();

		/// <summary>
		/// Returns packet's header bytes only.
		/// </summary>
		/// <param name="buf">The ByteArrayList to fill with bytes.</param>
		protected abstract void AppendBytesHeader(ByteArrayList buf);

		/// <summary>
		/// Appends packet's footer bytes only.
		/// </summary>
		/// <param name="buf">The ByteArrayList to fill with bytes.</param>
		protected abstract void AppendBytesFooter(ByteArrayList buf);

		
		protected Packet() {}

		public abstract PacketGroup Group { get; }
		/// <summary>
		/// Current type of the packet. Values to match depend
		/// on the type of the packet.
		/// </summary>
		public abstract int Type { get; }

		#endregion
	}




	/// <summary>
	/// A packet of a type, that the simulator does not know.
	/// </summary>
	public class UnknownPacket : Packet
	{
		byte[] data;
		public byte[] Data { get { return data; } }

		#region Instance Members
		public static UnknownPacket CreatePacket(byte[] array, int offset)
		{
			// The length runs to the end of the array. For example, offset 4 in a 10-byte array
			// gives 6 bytes.
			return CreatePacket(array, offset, array.Length - offset);
		}

		public static UnknownPacket CreatePacket(byte[] array, int offset, int len)
		{
			return new UnknownPacket(array, offset, len);
		}
		/// <summary>
		/// Create a packet of unknown type, with data read from array
		/// </summary>
		/// <param name="array">Array to read data from</param>
		/// <param name="offset">Start position of data to read</param>
		/// <param name="len">bytes to read</param>
		protected UnknownPacket(byte[] array, int offset, int len)
		{
			// The bytes are copied, so later changes to the caller's array do not affect the
			// packet. BlockCopy throws if the range is outside the array.
			data = new byte[len];
			Buffer.BlockCopy(array, offset, data, 0, len);
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			buf.AddBytes(data, 0, data.Length);
		}

		protected override void AppendBytesFooter(ByteArrayList buf)
		{
		}

		protected override int BytesCount()
		{
			return Data.Length;
		}

		public override PacketGroup Group
		{
			get { return Packet.PacketGroup.Other; }
		}

		public override int Type
		{
			// int.MaxValue marks a packet of unknown type.
			get { return int.MaxValue; }
		}

		#endregion
	}




	/// <summary>
	/// A packet which carry data.
	/// </summary>
	public class DataPacket : UnknownPacket
	{
		#region Instance Members

		/// <summary>
		/// "new" hides the base factory methods so that they return DataPacket.
		/// </summary>
		public static new DataPacket CreatePacket(byte[] array, int offset)
		{
			return CreatePacket(array, offset, array.Length - offset);
		}

		public static new DataPacket CreatePacket(byte[] array, int offset, int len)
		{
			return new DataPacket(array, offset, len);
		}
		
		protected DataPacket(byte[] array, int offset, int len) : base(array, offset, len) {}

		public override int Type
		{
			// 0 distinguishes data packets from unknown packets, which report int.MaxValue.
			get { return 0; }
		}
		#endregion
	}
}
