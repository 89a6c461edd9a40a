/*
 * Reads and writes an IPv6 packet. The constructor splits the first 32-bit word into version,
 * traffic class and flow label, then reads the fixed fields and both 16-byte addresses. It then
 * has the simulator build the transport packet named by the next header, falling back to
 * UnknownPacket. When the packet is written, the header takes its payload length from the packet
 * it carries, and for TCP or UDP it also hands that packet a pseudo-header sum.
 */
using System;

using NetSim.Core;

namespace NetSim.Library
{
	/// <summary>
	/// IPv6 packet: the fixed 40-byte header, followed by the payload, which is parsed as the
	/// transport packet its next header names.
	/// </summary>
	public partial class IPv6Packet
	{
		/// <summary>
		/// EtherType of IPv6.
		/// </summary>
		public const int EtherType = 0x86DD;

		private byte trafficClass;
		private uint flowLabel;
		private ushort payloadLength;
		private byte nextHeader;
		private byte hopLimit;

		public override int HeaderLengthBytes { get { return 40; } }

		public static new IPv6Packet CreatePacket(byte[] data, int offset, int len)
		{
			return new IPv6Packet(data, offset, len);
		}

		protected IPv6Packet(byte[] data, int offset, int len)
		{
			int startOffset = offset;
			// For version 6, traffic class 0 and flow label 0x12345 the word is 0x60012345.
			// Shifting by 28 gives 6, the byte cast after shifting by 20 keeps only bits 20 to 27
			// (here 0), and the mask keeps the low 20 bits, 0x12345.
			uint firstWord = ByteArrayList.ToUInt32(data, offset);
			this.version = (byte)(firstWord >> 28);
			this.trafficClass = (byte)(firstWord >> 20);
			this.flowLabel = firstWord & 0xfffff;
			offset += 4;
			this.payloadLength = ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.nextHeader = data[offset];
			offset ++;
			this.hopLimit = data[offset];
			offset ++;
			this.sourceIP = AddressAt(data, offset);
			offset += 16;
			this.destinationIP = AddressAt(data, offset);
			offset += 16;
			// The payload is parsed only if all of it lies within len after the 40 header bytes.
			// With len 60, a payload length of 20 is parsed, while 30 leaves HigherLayerPacket
			// unset.
			if(this.payloadLength <= (len - (offset - startOffset)))
			{
				this.HigherLayerPacket = Simulator.GetInstance().CreatePacket(PacketGroup.TransportLayer, nextHeader, data, offset, payloadLength);
				if(this.HigherLayerPacket == null)
					this.HigherLayerPacket = UnknownPacket.CreatePacket(data, offset, payloadLength);
			}
		}

		/// <summary>
		/// Copies the 16 address bytes out of the frame into a new array and builds the address
		/// from that copy.
		/// </summary>
		private static IPv6Address AddressAt(byte[] data, int offset)
		{
			byte[] bytes = new byte[16];
			Buffer.BlockCopy(data, offset, bytes, 0, 16);
			return IPv6Address.CreateAddress(bytes);
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			// The payload length follows the payload actually carried.
			ushort length = (ushort)(this.HigherLayerPacket != null ? this.HigherLayerPacket.GetBytesCount() : 0);
			// Reverses the split done in the constructor; the flow label is ORed in unshifted,
			// into the low 20 bits.
			buf.AddUInt32(((uint)version << 28) | ((uint)trafficClass << 20) | flowLabel);
			buf.AddUInt16(length);
			buf.AddByte(nextHeader);
			buf.AddByte(hopLimit);
			buf.AddBytes(sourceIP.GetAddressBytes());
			buf.AddBytes(destinationIP.GetAddressBytes());

			if(this.HigherLayerPacket as TcpPacket != null || this.HigherLayerPacket as UdpPacket != null)
			{
				// IPv6 pseudo header: addresses, upper-layer length (32 bits), 3 zero bytes, next header
				ByteArrayList pseudoHeader = new ByteArrayList(40);
				pseudoHeader.AddBytes(sourceIP.GetAddressBytes());
				pseudoHeader.AddBytes(destinationIP.GetAddressBytes());
				// The upper-layer length goes in as 32 bits, then the next header as 32 bits,
				// which puts three zero bytes before it. Together with both addresses this makes
				// exactly the 40 bytes summed below.
				pseudoHeader.AddUInt32(length);
				pseudoHeader.AddUInt32(nextHeader);
				uint pseudoHeaderSum = pseudoHeader.SumForOneComplementComputation(0, 40);

				if(this.HigherLayerPacket as TcpPacket != null)
					((TcpPacket)this.HigherLayerPacket).SetPseudoHeaderSum(pseudoHeaderSum);
				if(this.HigherLayerPacket as UdpPacket != null)
					((UdpPacket)this.HigherLayerPacket).SetPseudoHeaderSum(pseudoHeaderSum);
			}
		}

		protected override void AppendBytesFooter(ByteArrayList buf) {}

		protected override int BytesCount() { return 40; }

		public override int Type { get { return EtherType; } }
	}
}
