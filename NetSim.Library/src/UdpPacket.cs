/*
 * Models a UDP datagram: it can be parsed from raw bytes or built from a port pair, and its
 * checksum is seeded with a pseudo-header sum supplied by the IP layer. Parsing takes the payload
 * size from the UDP length field. Serialising derives that field from the payload's size, so a
 * payload packet has to be attached before AppendBytesHeader runs. The footer reads the
 * thread-static header start set by the header step and stores the checksum at byte 6.
 */
using System;

using NetSim.Core;

namespace NetSim.Library
{
	public class UdpPacket : Packet
	{
		private ushort				sourcePort;
		private ushort				destinationPort;
		private uint				pseudoHeaderSum;
		[ThreadStatic]
		private static int headerStartOffset = 0;

		public ushort SourcePort { get { return sourcePort; } }
		public ushort DestinationPort { get { return destinationPort; } }

		public void SetPseudoHeaderSum(uint sum) { this.pseudoHeaderSum = sum; }

		public static new UdpPacket CreatePacket(byte[] data, int offset, int len)
		{
			return new UdpPacket(data, offset, len);
		}

		protected UdpPacket(byte[] data, int offset, int len) : base()
		{
			int startOffset = offset;
			this.sourcePort		= ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.destinationPort = ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			ushort length		= ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			offset += 2;//checksum
			// The payload size comes from the UDP length field minus the 8 header bytes, not from
			// len; a length of 20 gives 12 bytes.
			this.HigherLayerPacket = SocketDataPacket.CreatePacket(data, offset, length - (offset - startOffset), System.Net.Sockets.ProtocolType.Udp);
		}

		public UdpPacket(ushort sourcePort, ushort destinationPort) : base()
		{
			this.sourcePort = sourcePort;
			this.destinationPort = destinationPort;
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			headerStartOffset = buf.Count;
			buf.AddUInt16(sourcePort);
			buf.AddUInt16(destinationPort);
			// Length field is payload size plus the 8-byte header; a 12-byte payload writes 20.
			buf.AddUInt16((ushort)(this.HigherLayerPacket.GetBytesCount() + 8));
			buf.AddUInt16(0);
		}

		protected override void AppendBytesFooter(ByteArrayList buf)
		{
			
            // Seeded with the pseudo-header sum from the IP layer, which is 0 if it was never set.
            ushort csum = buf.OneComplementChecksum(UdpPacket.headerStartOffset, buf.Count - UdpPacket.headerStartOffset, pseudoHeaderSum);
			buf.SetUInt16(UdpPacket.headerStartOffset + 6, csum);
		}

		protected override int BytesCount() { return 8; }

		public override PacketGroup Group { get { return PacketGroup.TransportLayer; } }
		public override int Type { get { return (int)TransportLayerPacketType.UDP; } }
	}
}
