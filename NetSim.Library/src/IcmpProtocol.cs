/*
 * Models ICMP messages, with a base class for the common type/code/checksum header and subclasses
 * for echo, destination-unreachable and time-exceeded messages. IcmpPacket.CreatePacket reads the
 * type byte and hands the buffer to the matching subclass parser, falling back to the generic
 * class for other types. Each class serialises in two steps. AppendBytesHeader records where its
 * header starts in a thread-static field and writes a zero checksum placeholder. AppendBytesFooter
 * then checksums everything from that start to the current end of the buffer and stores the result
 * at start+2. The footer therefore has to run on the same thread as its header, after the payload
 * bytes are in the buffer and before any other header of the same class is appended.
 */
using System;
using System.Diagnostics;

using NetSim.Core;

namespace NetSim.Library
{
	public class IcmpPacket : Packet
	{
		public enum MessageType : byte
		{
			EchoReply				= 0,
			DestinationUnreacheable	= 3,
			SourceQuench			= 4,
			Redirect				= 5,
			AlternateHostAddress	= 6,
			EchoRequest				= 8,
			RouterAdvertisement		= 9,
			RouterSolicitation		= 10,
			TimeToLiveExceeded		= 11,
			ParameterProblem		= 12,
			TimestampRequest		= 13,
			TimestampReply			= 14,
			InformationRequest		= 15,
			InformationReply		= 16,
			AddressMaskRequest		= 17,
			AddressMaskReply		= 18,
			Traceroute				= 30,
			DatagramConversionError	= 31,
			MobileHostRedirect		= 32,
			IPv6WhereAreYou			= 33,
			IPv6IAmHere				= 34,
			MobileRegistrationRequest = 35,
			MobileRegistrationReply	= 36,
			DomainNameRequest		= 37,
			DomainNameReply			= 38,
			Skip					= 39,
			Photuris				= 40
		}

		protected MessageType type;
		protected byte code;
		/// <summary>
		/// Per-thread start position of the header being written, shared between AppendBytesHeader
		/// and AppendBytesFooter; each subclass keeps its own copy.
		/// </summary>
		[ThreadStatic]
		private static int headerStartOffset = 0;

		public MessageType MsgType { get { return this.type; } }

		/// <summary>
		/// Dispatches on the first byte. EchoRequest and EchoReply go to IcmpEchoPacket,
		/// DestinationUnreacheable to IcmpUnreacheablePacket, and TimeToLiveExceeded to
		/// IcmpTimeExceededPacket. Any other value, including ones not in MessageType, yields a
		/// plain IcmpPacket.
		/// </summary>
		public static IcmpPacket CreatePacket(byte[] data, int offset, int len)
		{
			MessageType type = (MessageType)data[offset];
			switch(type)
			{
			case MessageType.EchoRequest:
			case MessageType.EchoReply:
				return IcmpEchoPacket.CreatePacket(data, offset, len);
			case MessageType.DestinationUnreacheable:
				return IcmpUnreacheablePacket.CreatePacket(data, offset, len);
			case MessageType.TimeToLiveExceeded:
				return IcmpTimeExceededPacket.CreatePacket(data, offset, len);
			}
			return new IcmpPacket(data, offset, len);
		}

		protected IcmpPacket() : base() {}
		/// <summary>
		/// Generic parse. It skips the 4-byte type, code and checksum header and treats all
		/// remaining len-4 bytes as opaque data; the checksum is not verified.
		/// </summary>
		protected IcmpPacket(byte[] data, int offset, int len) : base()
		{
			this.type			= (MessageType)data[offset];
			this.code			= data[offset+1];
			offset += 4;
			len -= 4;
			this.HigherLayerPacket = DataPacket.CreatePacket(data, offset, len);
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			IcmpPacket.headerStartOffset = buf.Count;
			buf.AddByte((byte)this.type);
			buf.AddByte(this.code);
			buf.AddUInt16(0);								//for checksum
		}

		/// <summary>
		/// The range covers the header and everything appended after it, so the checksum includes
		/// the payload. The placeholder written as zero is what makes computing over it valid.
		/// </summary>
		protected override void AppendBytesFooter(ByteArrayList buf)
		{
			//compute 1-complement
			ushort csum = buf.OneComplementChecksum(IcmpPacket.headerStartOffset, buf.Count - IcmpPacket.headerStartOffset);
			buf.SetUInt16(IcmpPacket.headerStartOffset + 2, csum);
		}

		/// <summary>
		/// Only the 4-byte common header; type-specific bytes, if any, travel in the payload.
		/// </summary>
		protected override int BytesCount() { return 4; }

		public override PacketGroup Group { get { return PacketGroup.TransportLayer; } }
		public override int Type { get { return (int)TransportLayerPacketType.ICMP; } }
	}

	public class IcmpEchoPacket : IcmpPacket
	{
		protected ushort identifier;
		protected ushort sequenceNumber;
		[ThreadStatic]
		private static int headerStartOffset = 0;

		public ushort Identifier { get { return identifier; } }
		public ushort SequenceNumber { get { return sequenceNumber; } }

		/// <summary>
		/// Parses an echo request or reply whose 8-byte header adds identifier and sequence number
		/// to the common header.
		/// </summary>
		public static new IcmpEchoPacket CreatePacket(byte[] data, int offset, int len)
		{
			return new IcmpEchoPacket(data, offset, len);
		}

		/// <summary>
		/// Payload length is len minus the 8 header bytes; for len 64 the payload is 56 bytes. The
		/// type check is a Debug.Assert, so release builds accept any type byte.
		/// </summary>
		protected IcmpEchoPacket(byte[] data, int offset, int len) : base()
		{
			int startOffset		= offset;
			this.type			= (MessageType)data[offset];
			this.code			= data[offset+1];
			offset += 4;
			Debug.Assert(this.type == MessageType.EchoReply || this.type == MessageType.EchoRequest);
			this.identifier		= ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.sequenceNumber = ByteArrayList.ToUInt16(data, offset);
			offset += 2;

			this.HigherLayerPacket = DataPacket.CreatePacket(data, offset, len - (offset - startOffset));
		}

		/// <summary>
		/// Builds an echo message from field values, with the byte array wrapped as the data
		/// payload.
		/// </summary>
		public IcmpEchoPacket(MessageType msgType, byte code, ushort identifier, ushort sequenceNum, byte[] data) : base()
		{
			Debug.Assert(msgType == MessageType.EchoRequest || msgType == MessageType.EchoReply);
			this.type = msgType;
			this.code = code;
			this.identifier = identifier;
			this.sequenceNumber = sequenceNum;
			this.HigherLayerPacket = DataPacket.CreatePacket(data, 0);
		}

		/// <summary>
		/// Layout is type, code, zero checksum, identifier, sequence number: 8 bytes, matching
		/// BytesCount.
		/// </summary>
		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			headerStartOffset = buf.Count;
			buf.AddByte((byte)type);
			buf.AddByte(code);
			buf.AddUInt16(0);								//for checksum

			buf.AddUInt16(identifier);
			buf.AddUInt16(sequenceNumber);
		}

		protected override void AppendBytesFooter(ByteArrayList buf)
		{
			//compute 1-complement
			ushort csum = buf.OneComplementChecksum(IcmpEchoPacket.headerStartOffset, buf.Count - IcmpEchoPacket.headerStartOffset);
			buf.SetUInt16(IcmpEchoPacket.headerStartOffset + 2, csum);
		}

		protected override int BytesCount() { return 4 + 4; }

		/// <summary>
		/// Copies identifier and sequence number so the requester can match the reply, sets code to
		/// 0, and reuses the request's payload bytes. When the payload is not a DataPacket, an
		/// empty payload is used instead.
		/// </summary>
		public static IcmpEchoPacket SwitchToEchoReply(IcmpEchoPacket request)
		{
			Debug.Assert(request.MsgType == MessageType.EchoRequest);
			byte[] payload;
			if(request.HigherLayerPacket as DataPacket != null)
				payload = ((DataPacket)request.HigherLayerPacket).Data;
			else
				payload = new byte[0];
			return new IcmpEchoPacket(MessageType.EchoReply, 0, request.identifier, request.sequenceNumber, payload);
		}
	}

	public class IcmpUnreacheablePacket : IcmpPacket
	{
		public enum Code : byte
		{
			NetUnreacheable					= 0,
			HostUnreacheable				= 1,
			ProtocolUnreacheable			= 2,
			PortUnreacheable				= 3,
			FragmentationNeeded				= 4,
			SourceRouteFailed				= 5,
			DestNetUnknown					= 6,
			DestHostUnknown					= 7,
			SourceHostIsolated				= 8,
			CommNetProhibited				= 9,
			CommHostProhibited				= 10,
			NetUnreacheableForTos			= 11,
			HostUnreacheableForTos			= 12,
			CommAdministrativelyProhibited	= 13,
			HostPrecedenceViolation			= 14,
			PrecedenceCutoff				= 15
		}

		[ThreadStatic]
		private static int headerStartOffset = 0;

		public static new IcmpUnreacheablePacket CreatePacket(byte[] data, int offset, int len)
		{
			return new IcmpUnreacheablePacket(data, offset, len);
		}

		/// <summary>
		/// Builds an error about the given IP packet; the offending packet's leading bytes become
		/// this message's payload.
		/// </summary>
		public static new IcmpUnreacheablePacket CreatePacket(IPPacket packet, Code code)
		{
			return new IcmpUnreacheablePacket(packet, code);
		}

		/// <summary>
		/// Serialises the whole IP packet and keeps its header plus the first 8 payload bytes. With
		/// a 20-byte header and a 100-byte packet, 28 bytes are kept; with a 24-byte packet, all 24
		/// are kept.
		/// </summary>
		protected IcmpUnreacheablePacket(IPPacket packet, Code code) : base()
		{
			this.type = MessageType.DestinationUnreacheable;
			this.code = (byte)code;
			ByteArrayList buf = new ByteArrayList(packet.GetBytesCount());
			packet.AppendBytes(buf);
			int len = Math.Min(packet.HeaderLengthBytes + 8, buf.Count);
			this.HigherLayerPacket = DataPacket.CreatePacket(buf.Bytes, 0, len);
		}

		/// <summary>
		/// Skips the 4-byte common header and the 4 unused bytes, so the payload is len-8 bytes
		/// holding the quoted IP header and data.
		/// </summary>
		protected IcmpUnreacheablePacket(byte[] data, int offset, int len) : base()
		{
			int startOffset		= offset;
			this.type			= (MessageType)data[offset];
			this.code			= data[offset+1];
			offset += 4;
			Debug.Assert(this.type == MessageType.DestinationUnreacheable);
			offset += 4;
			this.HigherLayerPacket = DataPacket.CreatePacket(data, offset, len - (offset - startOffset));
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			headerStartOffset = buf.Count;
			buf.AddByte((byte)type);
			buf.AddByte(code);
			buf.AddUInt16(0);								//for checksum

			// Four zero bytes fill the unused field, so the header is 8 bytes as BytesCount
			// reports.
			buf.AddUInt32(0);								//unused
		}

		protected override void AppendBytesFooter(ByteArrayList buf)
		{
			//compute 1-complement
			ushort csum = buf.OneComplementChecksum(IcmpUnreacheablePacket.headerStartOffset, buf.Count - IcmpUnreacheablePacket.headerStartOffset);
			buf.SetUInt16(IcmpUnreacheablePacket.headerStartOffset + 2, csum);
		}

		protected override int BytesCount() { return 4 + 4; }
	}

	public class IcmpTimeExceededPacket	: IcmpPacket
	{
		public enum Code : byte
		{
			TtlCountExceeded			= 0,
			FragmentReassemblyTimeout	= 1
		}

		[ThreadStatic]
		private static int headerStartOffset = 0;

		public static new IcmpTimeExceededPacket CreatePacket(byte[] data, int offset, int len)
		{
			return new IcmpTimeExceededPacket(data, offset, len);
		}

		/// <summary>
		/// Same construction as the unreachable error, for an IP packet whose TTL ran out or whose
		/// fragments timed out.
		/// </summary>
		public static new IcmpTimeExceededPacket CreatePacket(IPPacket packet, Code code)
		{
			return new IcmpTimeExceededPacket(packet, code);
		}

		/// <summary>
		/// Serialises the whole IP packet and keeps header length + 8 bytes, capped at the packet's
		/// actual size, exactly as the unreachable variant does.
		/// </summary>
		protected IcmpTimeExceededPacket(IPPacket packet, Code code) : base()
		{
			this.type = MessageType.TimeToLiveExceeded;
			this.code = (byte)code;
			ByteArrayList buf = new ByteArrayList(packet.GetBytesCount());
			packet.AppendBytes(buf);
			int len = Math.Min(packet.HeaderLengthBytes + 8, buf.Count);
			this.HigherLayerPacket = DataPacket.CreatePacket(buf.Bytes, 0, len);
		}

		/// <summary>
		/// Layout matches the unreachable message: an 8-byte header with 4 unused bytes, then the
		/// quoted packet as len-8 bytes of data.
		/// </summary>
		protected IcmpTimeExceededPacket(byte[] data, int offset, int len) : base()
		{
			int startOffset		= offset;
			this.type			= (MessageType)data[offset];
			this.code			= data[offset+1];
			offset += 4;
			Debug.Assert(this.type == MessageType.TimeToLiveExceeded);
			offset += 4;
			this.HigherLayerPacket = DataPacket.CreatePacket(data, offset, len - (offset - startOffset));
		}

		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			headerStartOffset = buf.Count;
			buf.AddByte((byte)type);
			buf.AddByte(code);
			buf.AddUInt16(0);								//for checksum

			buf.AddUInt32(0);								//unused
		}

		protected override void AppendBytesFooter(ByteArrayList buf)
		{
			//compute 1-complement
			ushort csum = buf.OneComplementChecksum(IcmpTimeExceededPacket.headerStartOffset, buf.Count - IcmpTimeExceededPacket.headerStartOffset);
			buf.SetUInt16(IcmpTimeExceededPacket.headerStartOffset + 2, csum);
		}

		protected override int BytesCount() { return 4 + 4; }
	}
}
