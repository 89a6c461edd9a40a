/*
 * Represents IP packets, with an abstract base that picks IPv4 or IPv6 from the version nibble and
 * a full IPv4 implementation. IPv4 parsing decodes the fixed 20-byte header, skips options and the
 * checksum, and creates a transport-layer packet through the simulator only when the datagram is
 * unfragmented and wholly present. Serialising writes the header with its own checksum, computes
 * the TCP/UDP pseudo-header sum, and passes it to the payload packet. The payload's checksum
 * footer then includes that sum.
 */
using System;

using NetSim.Core;

namespace NetSim.Library
{
	public abstract class IPPacket : Packet
	{
		protected byte version;
		protected IPAddress sourceIP;
		protected IPAddress destinationIP;

		public byte Version { get { return version; } }
		public IPAddress SourceIP { get { return sourceIP; } }
		public IPAddress DestinationIP { get { return destinationIP; } }
		public abstract int HeaderLengthBytes { get; }

		/// <summary>
		/// The high nibble of the first byte is the version, so 0x45 gives 4. Versions other than 4
		/// and 6 return null rather than throwing.
		/// </summary>
		public static new IPPacket CreatePacket(byte[] data, int offset, int len)
		{
			byte version = (byte)(data[offset] >> 4);

			switch (version)
			{
			case 4:
				return IPv4Packet.CreatePacket(data, offset, len);
			case 6:
				return IPv6Packet.CreatePacket(data, offset, len);
			default:
				return null;
			}
		}

		public override PacketGroup Group { get { return PacketGroup.NetworkLayer; } }
		public override int Type { get { return (int)NetworkLayerPacketType.IP; } }
	}

	public class IPv4Packet : IPPacket
	{
		/// <summary>
		/// Values are the top three bits of the flags/fragment field shifted down by 5 or 13, so
		/// DoNotFragment is 0x02 and MoreFragments is 0x01.
		/// </summary>
		[FlagsAttribute]
		public enum Flags : byte
		{
			None			= 0x00,
			DoNotFragment	= 0x02,
			MoreFragments	= 0x01,
		}

		/// <summary>
		/// headerLen is in 32-bit words, not bytes; HeaderLengthBytes converts it.
		/// </summary>
		private byte headerLen;
		private byte serviceType;
		private ushort totalLength;
		private ushort identification;
		private Flags flags;
		private ushort fragmentOffset;
		private byte ttl;
		private byte protocol;
		public byte HeaderLen { get { return headerLen; } }
		//in number of bytes
		public override int HeaderLengthBytes { get { return this.headerLen * 4; } }
		public byte ServiceType { get { return serviceType; } }
		public ushort TotalLength { get { return totalLength; } }
		public ushort Identification { get { return identification; } }
		public Flags FlagsField { get { return flags; } }
		public ushort FragmentOffset { get { return fragmentOffset; } }
		public byte TimeToLive { get { return ttl; } set { ttl = value; } }
		public byte Protocol { get { return protocol; } }
		public IPv4Address SourceIPv4 { get { return (IPv4Address)sourceIP; } }
		public IPv4Address DestinationIPv4 { get { return (IPv4Address)destinationIP; } }

		public static new IPv4Packet CreatePacket(byte[] data, int offset, int len)
		{
			return new IPv4Packet(data, offset, len);
		}

		/// <summary>
		/// Example: with first byte 0x45, version is 4 and headerLen is 5 (a 20-byte header). A
		/// flags/offset pair of 0x40 0x00 yields flags DoNotFragment and fragment offset 0.
		/// </summary>
		protected IPv4Packet(byte[] data, int offset, int len)
		{
			int startOffset = offset;
			this.version	= (byte)(data[offset] >> 4);
			this.headerLen	= (byte)(data[offset] & 0x0f);
			offset ++;
			this.serviceType = data[offset];
			offset ++;
			this.totalLength = ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.identification = ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.flags = (Flags)(data[offset] >> 5);
			this.fragmentOffset = (ushort)(ByteArrayList.ToUInt16(data, offset) & 0x1fff);
			offset += 2;
			this.ttl = data[offset];
			offset ++;
			this.protocol = data[offset];
			offset ++;
			offset += 2; //for checksum
			this.sourceIP = new IPv4Address(ByteArrayList.ToUInt32(data, offset));
			offset += 4;
			this.destinationIP = new IPv4Address(ByteArrayList.ToUInt32(data, offset));
			offset += 4;
			// Options are skipped without being parsed; each word beyond 5 adds 4 bytes.
			if(this.headerLen > 5)
				offset += (4 * (this.headerLen - 5));
			// Payload size comes from the header's total length, not from len. Totals of 60 with
			// headerLen 5 give 40. Trailing bytes beyond it are ignored.
			int higherLayerPacketDataLen = this.totalLength - (4 * this.headerLen);
			// When the declared payload does not fit in the remaining bytes, no higher-layer
			// packet is created at all.
			if(higherLayerPacketDataLen <= (len - (offset - startOffset)))
			{
				// Only an unfragmented datagram (MoreFragments clear, offset 0) is handed to the
				// simulator to build a transport packet for the protocol number. Fragments, and
				// protocols the simulator returns null for, are kept as an UnknownPacket.
				if((flags & Flags.MoreFragments) == 0 && fragmentOffset == 0)
					this.HigherLayerPacket = Simulator.GetInstance().CreatePacket(PacketGroup.TransportLayer, protocol, data, offset, higherLayerPacketDataLen);
				if(this.HigherLayerPacket == null)
					this.HigherLayerPacket = UnknownPacket.CreatePacket(data, offset, higherLayerPacketDataLen);
			}
			//I don't need the checksum...
		}

		/// <summary>
		/// Stores the values as given; totalLength is not derived from any payload, so the caller
		/// must supply the final size.
		/// </summary>
		public IPv4Packet(byte headerLen, byte serviceType, ushort totalLength, ushort identification, Flags flags, ushort fragmentOffset, byte ttl, byte protocol, IPv4Address sourceIP, IPv4Address destIP)
		{
			this.version = 0x04;
			this.headerLen = headerLen;
			this.serviceType = serviceType;
			this.totalLength = totalLength;
			this.identification = identification;
			this.flags = flags;
			this.fragmentOffset = fragmentOffset;
			this.ttl = ttl;
			this.protocol = protocol;
			this.sourceIP = sourceIP;
			this.destinationIP = destIP;
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			int startOffset = buf.Count;
			byte octet = (byte)((version <<4) | headerLen);
			buf.AddByte(octet);
			buf.AddByte(serviceType);
			buf.AddUInt16(totalLength);
			buf.AddUInt16(identification);
			ushort flagsAndOffset = fragmentOffset;
			// Flags are moved into the top three bits above the 13-bit fragment offset;
			// DoNotFragment with offset 0 becomes 0x4000.
			flagsAndOffset |= (ushort)((byte)flags << 13);
			buf.AddUInt16(flagsAndOffset);
			buf.AddByte(ttl);
			buf.AddByte(protocol);
			buf.AddUInt16(0);								//for checksum
			buf.AddBytes(sourceIP.GetAddressBytes());
			buf.AddBytes(destinationIP.GetAddressBytes());
			// Options are written as zero bytes to fill the declared header length; headerLen 6
			// adds 4 bytes.
			if(headerLen > 5)
			{
				byte[] options = new byte[(headerLen*4) - 20];
				buf.AddBytes(options);
			}

			//compute 1-complement
			ushort csum = buf.OneComplementChecksum(startOffset, headerLen*4);
			buf.SetUInt16(startOffset + 10, csum);

			// TCP and UDP checksums include a pseudo-header, which only the IP layer can compute.
			// Its folded sum is passed to the payload packet, whose own footer adds it when
			// checksumming. This has to happen here, before that footer runs.
			if(this.HigherLayerPacket as TcpPacket != null || this.HigherLayerPacket as UdpPacket != null)
			{
				//for pseudo header checksum
				ByteArrayList pseudoHeader = new ByteArrayList(12);
				pseudoHeader.AddBytes(sourceIP.GetAddressBytes());
				pseudoHeader.AddBytes(destinationIP.GetAddressBytes());
				pseudoHeader.AddByte(0x00);
				pseudoHeader.AddByte(this.protocol);
				// Transport length is derived from the stored total length, so a totalLength that
				// does not match the real payload gives the transport checksum the wrong length.
				pseudoHeader.AddUInt16((ushort)(this.totalLength - (this.headerLen*4)));
				uint pseudoHeaderSum = pseudoHeader.SumForOneComplementComputation(0, 12);

				if(this.HigherLayerPacket as TcpPacket != null)
					((TcpPacket)this.HigherLayerPacket).SetPseudoHeaderSum(pseudoHeaderSum);
				if(this.HigherLayerPacket as UdpPacket != null)
					((UdpPacket)this.HigherLayerPacket).SetPseudoHeaderSum(pseudoHeaderSum);
			}
		}

		protected override void AppendBytesFooter(ByteArrayList buf) {}

		/// <summary>
		/// Header size only; options are included because BytesCount follows headerLen.
		/// </summary>
		protected override int BytesCount() { return this.headerLen * 4; }
	}

	public partial class IPv6Packet : IPPacket
	{
	}
}
