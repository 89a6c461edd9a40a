/*
 * Models a TCP segment: it can be parsed from raw bytes or built from field values, and its
 * checksum needs a pseudo-header sum from the IP layer. Parsing validates the data offset, reads
 * the fixed fields, skips options, and wraps the rest as socket data. When SYN is set, the value
 * constructor reserves two extra header words, and AppendBytesHeader fills them with options. The
 * footer reads the header start recorded in a thread-static field and seeds the checksum with the
 * pseudo-header sum set beforehand through SetPseudoHeaderSum.
 */
using System;

using NetSim.Core;

namespace NetSim.Library
{
	public class TcpPacket : Packet
	{
		[FlagsAttribute]
		public enum CodeBits : byte
		{
			FIN		= 0x01,
			SYN		= 0x02,
			RST		= 0x04,
			PSH		= 0x08,
			ACK		= 0x10,
			URG		= 0x20
		}

		private ushort				sourcePort;
		private ushort				destinationPort;
		private uint				seqNumber;
		private uint				ackNumber;
		private byte				headerLen;
		private CodeBits			codeBits;
		private ushort				window;
		/// <summary>
		/// Folded pseudo-header sum supplied by the IP packet before serialising; it stays 0 if
		/// never set, and then the checksum omits the pseudo-header.
		/// </summary>
		private uint				pseudoHeaderSum;
		private ushort				urgentPointer;
		[ThreadStatic]
		private static int headerStartOffset = 0;
		protected IPPacket			ipPacket;

		public ushort SourcePort { get { return sourcePort; } }
		public ushort DestinationPort { get { return destinationPort; } }
		public uint SeqNumber { get { return seqNumber; } }
		public uint AckNumber { get { return ackNumber; } }
		public CodeBits Bits { get { return codeBits; } }
		/// <summary>
		/// True when SYN is set and ACK, FIN and RST are clear; PSH and URG are ignored. So SYN|PSH
		/// counts, but SYN|ACK does not.
		/// </summary>
		public bool SynBitOnly { get { return (((byte)this.codeBits & (byte)CodeBits.SYN) != 0 && ((byte)this.codeBits & (byte)CodeBits.ACK) == 0 && ((byte)this.codeBits & (byte)CodeBits.FIN) == 0 && ((byte)this.codeBits & (byte)CodeBits.RST) == 0); } }
		/// <summary>
		/// True when ACK is set and SYN, FIN and RST are clear; PSH and URG are ignored. So ACK|PSH
		/// counts.
		/// </summary>
		public bool AckBitOnly { get { return (((byte)this.codeBits & (byte)CodeBits.SYN) == 0 && ((byte)this.codeBits & (byte)CodeBits.ACK) != 0 && ((byte)this.codeBits & (byte)CodeBits.FIN) == 0 && ((byte)this.codeBits & (byte)CodeBits.RST) == 0); } }
		public ushort Window { get { return window; } }
		
		public void SetPseudoHeaderSum(uint sum)	{ this.pseudoHeaderSum = sum; }
		public IPPacket IPPacket					{ set { this.ipPacket = value; } }

		public static new TcpPacket CreatePacket(byte[] data, int offset, int len)
		{
			return new TcpPacket(data, offset, len);
		}

		protected TcpPacket(byte[] data, int offset, int len) : base()
		{
			this.sourcePort			= ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.destinationPort	= ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.seqNumber			= ByteArrayList.ToUInt32(data, offset);
			offset += 4;
			this.ackNumber			= ByteArrayList.ToUInt32(data, offset);
			offset += 4;
			// The data offset is the high nibble of byte 12, in 32-bit words; 0x80 means 8 words,
			// a 32-byte header.
			this.headerLen			= (byte)(data[offset] >> 4);
			//headerLen is in number of 32-bit words.
			if(this.headerLen < 5 || (4 * this.headerLen) > len)
				throw new ArgumentException("TCP header length out of range.");
			// Only the low six flag bits are kept, matching the six CodeBits values.
			this.codeBits			= (CodeBits)(byte)(data[offset+1] & 0x3F);
			offset += 2;
			this.window				= ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			offset += 2;//for checksum
			this.urgentPointer		= ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			//options
			offset += (this.headerLen - 5) * 4;
			// Payload length is len minus the full header; len must therefore be exactly the
			// segment size, not a larger buffer remainder.
			this.HigherLayerPacket = SocketDataPacket.CreatePacket(data, offset, len-(4*this.headerLen), System.Net.Sockets.ProtocolType.Tcp);
		}

		/// <summary>
		/// A SYN segment gets headerLen 7 (28 bytes), room for the two 4-byte option groups written
		/// in AppendBytesHeader; other segments use the bare 20-byte header.
		/// </summary>
		public TcpPacket(ushort sourcePort, ushort destPort, uint seqNumber, uint ackNumber, CodeBits codeBits, ushort window, ushort urgentPointer) : base()
		{
			bool sendOption = ((byte)codeBits & (byte)CodeBits.SYN) != 0;
			this.sourcePort		= sourcePort;
			this.destinationPort = destPort;
			this.seqNumber		= seqNumber;
			this.ackNumber		= ackNumber;
			this.headerLen		= 5;
			if(sendOption)
				this.headerLen += 2;
			this.codeBits		= codeBits;
			this.window			= window;
			this.urgentPointer	= urgentPointer;
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			bool sendOption = ((byte)codeBits & (byte)CodeBits.SYN) != 0;
			headerStartOffset = buf.Count;
			buf.AddUInt16(sourcePort);
			buf.AddUInt16(destinationPort);
			buf.AddUInt32(seqNumber);
			buf.AddUInt32(ackNumber);
			// Reserved bits after the data offset are written as zero.
			buf.AddByte((byte)(this.headerLen<<4));
			buf.AddByte((byte)codeBits);
			buf.AddUInt16(window);
			buf.AddUInt16(0); //dummy checksum
			buf.AddUInt16(urgentPointer);
			// Each option group is written only if headerLen leaves room for it, so the bytes
			// written stay within the length declared in the header.
			if(sendOption)
			{
				if(this.headerLen >= 6)
				{
					buf.AddByte(0x02);		//Option-Kind = 02
					buf.AddByte(0x04);		//Option-Length
					buf.AddUInt16(1460);	//MSS
				}
				if(this.headerLen >= 7)
				{
					buf.AddByte(0x01);		//NOP
					buf.AddByte(0x01);		//NOP
					buf.AddByte(0x04);		//Option-Kind
					buf.AddByte(0x02);		//Option-Length
				}
			}
		}

		protected override void AppendBytesFooter(ByteArrayList buf)
		{
			// Checksums the header and payload, seeded with the pseudo-header sum. The result goes
			// into the checksum field at byte 16 of the header.
			ushort csum = buf.OneComplementChecksum(headerStartOffset, buf.Count - headerStartOffset, pseudoHeaderSum);
			buf.SetUInt16(headerStartOffset + 16, csum);
		}

		protected override int BytesCount() { return headerLen * 4; }

		public override PacketGroup Group { get { return PacketGroup.TransportLayer; } }
		public override int Type { get { return (int)TransportLayerPacketType.TCP; } }
	}
}
