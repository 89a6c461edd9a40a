/*
 * Holds a six-byte Ethernet hardware address copied out of a byte array. Factory methods return
 * null when too few bytes remain, and the parser reads six hex numbers separated by ':' or '-'.
 * Equality and hashing compare byte contents, so separate instances with the same bytes act as the
 * same key in hashtables.
 */
using System;
using NetSim.Core;

namespace NetSim.Ethernet
{
	/// <summary>
	/// Class repsenting HardWare (MAC) addresses of Ethernet adapters
	/// </summary>
	public class EthMacAddress : NetworkAddress
	{		
		public const byte MacAddressLen = 6;

		byte[] address;

		public override byte[] GetAddressBytes() { return address; }
		public static EthMacAddress CreateAddress(byte[] data)
		{
			return CreateAddress(data, 0);
		}

		public static EthMacAddress CreateAddress(byte[] data, int offset)
		{
			// For example, a 10-byte array at offset 5 needs 11 bytes, so the result is null
			// rather than an exception.
			if (data.Length < offset + MacAddressLen)
				return null;

			return new EthMacAddress(data, offset);
		}

		public override NetworkAddress CreateNewAddress(Byte[] bytes)
		{
			if (Length != bytes.Length)
				throw new ArgumentException(String.Format("Byte array of {0} bytes expected", Length));

			return CreateAddress(bytes);
		}

		protected EthMacAddress(byte[] data, int offset) 
		{
			// The bytes are copied, so later writes to the source buffer leave this address
			// unchanged.
			address  = new byte[MacAddressLen];
			Buffer.BlockCopy(data, offset, address, 0, MacAddressLen);
		}

		public override byte Length { get { return MacAddressLen; } }
		/// <summary>
		/// Each read parses a new instance, so comparisons against it must use Equals rather than
		/// reference equality.
		/// </summary>
		public static EthMacAddress Broadcast { get { return Parse("FF:FF:FF:FF:FF:FF"); } }

		public static EthMacAddress Parse(string str)
		{
			try {
				Char[] sep = {':', '-'};
				string[] numbers = str.Split(sep);

				// A string with no separators yields one element and is rejected here too.
				if (numbers.Length != EthMacAddress.MacAddressLen)
					throw new FormatException(String.Format("Wrong MAC address format: expecting {0} hexadecimal numbers separated by ':' or '-'", MacAddressLen));

				byte[] bytes = new byte[EthMacAddress.MacAddressLen];
				for (int i = 0; i < EthMacAddress.MacAddressLen; ++i)
					bytes[i] = Byte.Parse(numbers[i], System.Globalization.NumberStyles.HexNumber);

				return new EthMacAddress(bytes, 0);
			}
			catch (OverflowException e) {
				throw new FormatException(String.Format("Wrong MAC address format: expecting {0} hexadecimal numbers separated by ':' or '-'", MacAddressLen), e);
			}
			catch (FormatException e) {
				throw new FormatException(String.Format("Wrong MAC address format: expecting {0} hexadecimal numbers separated by ':' or '-'", MacAddressLen), e);
			}
		}

		public override Packet.PacketGroup PacketGroup { get { return Packet.PacketGroup.LinkLayer; } }
		public override int PacketType { get { return 0x0001; } }


		public override bool Equals(object obj)
		{
			EthMacAddress o = obj as EthMacAddress;

			if (o == null)
				return false;

			return ByteArrayList.IsEqual(address, o.address);
		}

		public override int GetHashCode()
		{
			// Only bytes 2 to 5 feed the hash; equal addresses still hash equally because Equals
			// compares all six bytes.
			return (int) ByteArrayList.ToUInt32(address, 2);
		}

		public override string ToString()
		{
			bool first = true;

			System.Text.StringBuilder ret = new System.Text.StringBuilder();
			foreach(byte b in GetAddressBytes())  {
				if (!first)
					ret.Append(":");
				// The hex is not zero-padded, so the byte 0x0A prints as "a" and not "0a".
				ret.Append(b.ToString("x"));
				first = false;
			}

			return ret.ToString();
		}
	}
}
