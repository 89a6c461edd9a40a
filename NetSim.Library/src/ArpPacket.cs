/*
 * Represents an ARP or RARP message as a network-layer packet. It can be parsed from raw bytes,
 * built from field values, or turned from a received request into its response. Parsing reads a
 * fixed 8-byte prefix and then four variable-length addresses. AppendBytesHeader writes the same
 * fields back in the same order. BytesCount reports the size from the two declared address
 * lengths, not from the arrays actually held, so the arrays need to match those lengths for the
 * reported and written sizes to agree.
 */
using System;

using NetSim.Core;

namespace NetSim.Library
{
	public class ArpPacket : Packet
	{
		public enum HardwareType : ushort
		{
			Ethernet	= 1,
			Unknown		= 0xffff
		}
		public enum Operation : ushort
		{
			ArpRequest	= 1,
			ArpResponse	= 2,
			RArpRequest	= 3,
			RArpResponse= 4
		}

		/// <summary>
		/// Parsed fields in wire order; the four address arrays follow the 8 fixed bytes and are
		/// sized by the two length bytes.
		/// </summary>
		private HardwareType		hardwareType;
		private NetworkLayerPacketType protocolType;
		private byte					hardwareAddressLen;
		private byte					protocolAddressLen;
		private Operation			operation;
		private byte[]				senderHardwareAddress;
		private byte[]				senderProtocolAddress;
		private byte[]				targetHardwareAddress;
		private byte[]				targetProtocolAddress;

		public HardwareType			HardwareTypeField { get { return hardwareType; } }
		public NetworkLayerPacketType ProtocolTypeField { get { return protocolType; } }
		public byte					HardwareAddressLen { get { return hardwareAddressLen; } }
		public byte					ProtocolAddressLen { get { return protocolAddressLen; } }
		public Operation			Op { get { return operation; } }
		public byte[]				SenderHardwareAddress { get { return senderHardwareAddress; } }
		public byte[]				SenderProtocolAddress { get { return senderProtocolAddress; } }
		public byte[]				TargetHardwareAddress { get { return targetHardwareAddress; } }
		public byte[]				TargetProtocolAddress { get { return targetProtocolAddress; } }


		/// <summary>
		/// Hides the base factory so parsing through this type yields an ArpPacket; the len
		/// argument is not consulted while parsing.
		/// </summary>
		public static new ArpPacket CreatePacket(byte[] data, int offset, int len)
		{
			return new ArpPacket(data, offset, len);
		}

		/// <summary>
		/// Builds the reply by swapping roles. The new sender hardware address is hwAddress, and
		/// the new sender protocol address is the request's target protocol address. The request's
		/// sender pair becomes the target pair. Those arrays are the request's own instances, so
		/// changing one packet's arrays changes the other's. Any operation other than ArpRequest,
		/// including a RARP request, throws ArgumentException.
		/// </summary>
		public static ArpPacket SwitchToArpResponse(ArpPacket request, NetworkAddress hwAddress)
		{
			if(request.Op != ArpPacket.Operation.ArpRequest)
				throw new ArgumentException("ArpPacket with operation set to request expected.");
			return CreatePacket(request.HardwareTypeField, request.ProtocolTypeField, request.HardwareAddressLen, request.ProtocolAddressLen, Operation.ArpResponse, hwAddress.GetAddressBytes(), request.TargetProtocolAddress, request.SenderHardwareAddress, request.SenderProtocolAddress);
		}

		public static ArpPacket CreatePacket(HardwareType hwType, NetworkLayerPacketType protoType, byte hwAddrLen, byte protoAddrLen, Operation operation, byte[] senderHwAddr, byte[] senderProtoAddr, byte[] targetHwAddr, byte[] targetProtoAddr)
		{
			return new ArpPacket(hwType, protoType, hwAddrLen, protoAddrLen, operation, senderHwAddr, senderProtoAddr, targetHwAddr, targetProtoAddr);
		}

		/// <summary>
		/// Null address arrays are replaced with zero-filled arrays of the declared length.
		/// Non-null arrays are stored as given, without a length check.
		/// </summary>
		protected ArpPacket(HardwareType hwType, NetworkLayerPacketType protoType, byte hwAddrLen, byte protoAddrLen, Operation operation, byte[] senderHwAddr, byte[] senderProtoAddr, byte[] targetHwAddr, byte[] targetProtoAddr)
		{
			this.hardwareType = hwType;
			this.protocolType = protoType;
			this.hardwareAddressLen = hwAddrLen;
			this.protocolAddressLen = protoAddrLen;
			this.operation = operation;
			this.senderHardwareAddress = senderHwAddr != null ? senderHwAddr : new byte[hwAddrLen];
			this.senderProtocolAddress = senderProtoAddr != null ? senderProtoAddr : new byte[protoAddrLen];
			this.targetHardwareAddress = targetHwAddr != null ? targetHwAddr : new byte[hwAddrLen];
			this.targetProtocolAddress = targetProtoAddr != null ? targetProtoAddr : new byte[protoAddrLen];
		}

		/// <summary>
		/// Reads fields sequentially, advancing offset past each one. For Ethernet with 4-byte
		/// protocol addresses (hl=6, pl=4), the addresses sit at 8, 14, 18 and 24, ending at byte
		/// 28. A buffer too short for the declared lengths makes BlockCopy throw an
		/// ArgumentException.
		/// </summary>
		protected ArpPacket(byte[] data, int offset, int len)
		{
			this.hardwareType = (HardwareType)ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.protocolType = (NetworkLayerPacketType)ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.hardwareAddressLen = data[offset];
			offset ++;
			this.protocolAddressLen = data[offset];
			offset ++;
			this.operation = (Operation)ByteArrayList.ToUInt16(data, offset);
			offset += 2;
			this.senderHardwareAddress = new byte[this.hardwareAddressLen];
			System.Buffer.BlockCopy(data, offset, this.senderHardwareAddress, 0, this.hardwareAddressLen); 
			offset += this.hardwareAddressLen;
			this.senderProtocolAddress = new byte[this.protocolAddressLen];
			System.Buffer.BlockCopy(data, offset, this.senderProtocolAddress, 0, this.protocolAddressLen); 
			offset += this.protocolAddressLen;
			this.targetHardwareAddress = new byte[this.hardwareAddressLen];
			System.Buffer.BlockCopy(data, offset, this.targetHardwareAddress, 0, this.hardwareAddressLen); 
			offset += this.hardwareAddressLen;
			this.targetProtocolAddress = new byte[this.protocolAddressLen];
			System.Buffer.BlockCopy(data, offset, this.targetProtocolAddress, 0, this.protocolAddressLen); 
			offset += this.protocolAddressLen;
		}

		/// <summary>
		/// Writes exactly the fields the parsing constructor reads, in the same order, so a parsed
		/// packet serialises back to the same prefix layout.
		/// </summary>
		protected override void AppendBytesHeader(ByteArrayList buf)
		{
			buf.AddUInt16((ushort)this.hardwareType);
			buf.AddUInt16((ushort)this.protocolType);
			buf.AddByte(this.hardwareAddressLen);
			buf.AddByte(this.protocolAddressLen);
			buf.AddUInt16((ushort)this.operation);
			buf.AddBytes(this.senderHardwareAddress);
			buf.AddBytes(this.senderProtocolAddress);
			buf.AddBytes(this.targetHardwareAddress);
			buf.AddBytes(this.targetProtocolAddress);
		}

		protected override void AppendBytesFooter(ByteArrayList buf) {}

		/// <summary>
		/// Fixed 8 bytes plus two hardware and two protocol addresses; with hl=6 and pl=4 this
		/// gives 8 + 2*10 = 28.
		/// </summary>
		protected override int BytesCount() { return 8 + (2 * (this.hardwareAddressLen + this.protocolAddressLen)); }

		public override PacketGroup Group { get { return PacketGroup.NetworkLayer; } }
		public override int Type { get { return (int)NetworkLayerPacketType.ARP; } }
	}
}
