namespace NetSim.Library
{
	using System;
	using System.Diagnostics;
	using NetSim.Core;
	
	/// <summary>
	/// Abstract representation of an IP address. Can either be IPv4 or IPv6 address.
	/// </summary>
	public abstract class IPAddress : NetworkAddress, IComparable
	{
		/// <summary>
		/// Get version of IP protocol this address defines (4 or 6).
		/// </summary>
		public abstract byte IPVersion
		{
			get;
		}

		#region Overrides
		/// <summary>
		/// Compare this IP address to other object. IPAddress supports comparison with other IPAddress only.
		/// </summary>
		public abstract int CompareTo(Object obj);

        /// <summary>
        /// Get System.Net.IPAddress representation of this objet.
        /// </summary>
        public abstract System.Net.IPAddress ToSystemIPAddress();

		/// <summary>
		/// Get loopback address for the protocol.
		/// </summary>
        public override NetworkAddress Loopback
        {
            get
            {
                return IPAddress.CreateAddress(IPVersion == 6 ? System.Net.IPAddress.IPv6Loopback : System.Net.IPAddress.Loopback);
            }
        }
        #endregion

        #region Static members

        /// <summary>
        /// Parse IP address of IPv6 or IPv4 version and create IPv6/IPv4Address object.
        /// </summary>
        /// <param name="address">String representation of an IP address.</param>
        /// <returns>Newly created IPAddress instance.</returns>
        public static IPAddress Parse(String address)
        {
            // Throws FormatException for text that is not an IP address.
            System.Net.IPAddress sysIPAddr = System.Net.IPAddress.Parse(address);
            if (sysIPAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return new IPv4Address(sysIPAddr);
            else if (sysIPAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return new IPv6Address(sysIPAddr);
            else
                throw new ArgumentException(String.Format("Wrong address format ({0}) - not either IPv4 or IPv6", address));
        }

		/// <summary>
		/// Packet group of this packet.
		/// </summary>
		public override Packet.PacketGroup PacketGroup
		{
			get
			{	// IP packet group
				return Packet.PacketGroup.NetworkLayer;
			}
		}
		/// <summary>
		/// Protocol type of this IP address
		/// </summary>
		public override int PacketType
		{
			get
			{
				return (int)Packet.NetworkLayerPacketType.IP;
			}
		}

		/// <summary>
		/// Check whether an address is within specified network.
		/// </summary>
		/// <param name="addr">Address to check.</param>
		/// <param name="networkAddr">Network address.</param>
		/// <param name="mask">Network mask.</param>
		/// <returns>True if the address is in given network.</returns>
		/// <remarks>This method may not work for non-common network addresses.</remarks>
		public static bool IsInNetwork(IPAddress addr, IPAddress networkAddr, IPAddress mask)
		{
			// Address length is not checked against the network; the version check below rejects a
			// mixed family before indexing.
			Debug.Assert(networkAddr.Length == mask.Length);
			if (addr.IPVersion != networkAddr.IPVersion)
				return false;

			Byte[] addrBytes = addr.GetAddressBytes();
			Byte[] networkBytes = networkAddr.GetAddressBytes();
			Byte[] maskBytes = mask.GetAddressBytes();
			for (int i = 0; i < addrBytes.Length; i++)
			{
				if (addrBytes[i] == networkBytes[i] || maskBytes[i] == 0) // && mask contains zero - shortcut
					continue;

				// Bits are tested from the most significant, matching how prefix masks are laid
				// out.
				byte maskBit = 1 << 7;		//  consider the bits most-significant first
				for(int j = 0; j < 8; j++)
				{
                    byte differingBits = (byte)((addrBytes[i] & maskBit) ^ (networkBytes[i] & maskBit));
					if ((maskBytes[i] & maskBit) != 0 && differingBits != 0) // we found a bit, where addrBytes addr is outside the network
					    return false;
					maskBit >>= 1;
				}
			}

			return true;
		}

        /// <summary>
        /// Internally create address from System.Net.IPAddress.
        /// </summary>
        /// <param name="systemIP">System.Net.IPAddress to use.</param>
        /// <returns>NetSim's IP address instance.</returns>
        internal static IPAddress CreateAddress(System.Net.IPAddress systemIP)
        {
            if (systemIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return new IPv4Address(systemIP);
            else if (systemIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return new IPv6Address(systemIP);
            else
                throw new ArgumentException("Only InterNetwork or InternNetworkV6 supported", "systemIP");
        }
        #endregion

        /// <summary>
        /// Protected so only the IPv4 and IPv6 subclasses create instances.
        /// </summary>
        protected IPAddress()
        {
        }

	}

	/// <summary>
	/// IPv4 Address.
	/// </summary>
	public class IPv4Address : IPAddress
	{
		#region Attributes and utility properties
        System.Net.IPAddress ipAddress;

        public override System.Net.IPAddress ToSystemIPAddress()
        {
            return ipAddress;
        }
        #endregion

        #region Constructors
        
        internal IPv4Address(System.Net.IPAddress sysAddress)
        {
            ipAddress = sysAddress;
        }

        /// <summary>
		/// Construct IPv4 address from numeric address (resp. create loopback address).
		/// </summary>
		internal IPv4Address(UInt32 address)
		{
			// Bytes are filled from the low end: 0xC0A80001 gives addr = {192, 168, 0, 1}.
			Byte[] addr = new Byte[4];
			addr[3] = (Byte)address;
			addr[2] = (Byte)(address >>= 8);
			addr[1] = (Byte)(address >>= 8);
			addr[0] = (Byte)(address >>= 8);

            // The address is round-tripped through its dotted string so System.Net.IPAddress
            // parses it in network byte order.
            string addrStr = addr[0].ToString() + "." + addr[1].ToString() + "." + addr[2].ToString() + "." + addr[3].ToString();
            ipAddress = System.Net.IPAddress.Parse(addrStr);
        }
		/// <summary>
		/// Construct IPv4 from string representation.
		/// </summary>
		/// <param name="address">IPv4 string address (such as 192.168.124.1)</param>
		protected IPv4Address(String address)
		{
            ipAddress = System.Net.IPAddress.Parse(address);
		}
		/// <summary>
		/// Construct IPv4 address from 4 bytes.
		/// </summary>
		/// <param name="bytes">4-byte int array with MSB first.</param>
		protected IPv4Address(Byte[] bytes)
            : this(bytes, 0)
        {
		}
		/// <summary>
		/// Construct IPv4 address from 4 bytes at given offset.
		/// </summary>
		/// <param name="bytes">4-byte int array with MSB first.</param>
		/// <param name="offset">Index into the array, where the first byte is stored in array.</param>
		protected IPv4Address(Byte[] bytes, int offset)
		{
            // Reads exactly four bytes from offset; the array must hold offset + 4 bytes or
            // indexing throws.
            string addrStr = bytes[offset].ToString() + "." + bytes[offset + 1].ToString() + "."
                + bytes[offset + 2].ToString() + "." + bytes[offset + 3].ToString();
            ipAddress = System.Net.IPAddress.Parse(addrStr);
        }

		/// <summary>
		/// Create new IPv4 address byte by byte.
		/// </summary>
		/// <param name="bytes">Address bytes.</param>
		/// <returns>New instanec of IPv4Address.</returns>
		public static IPv4Address CreateAddress(Byte[] bytes)
		{
			return new IPv4Address(bytes);
		}

		/// <summary>
		/// Create new IPv4 address byte by byte.
		/// </summary>
		/// <param name="bytes">Address bytes.</param>
		/// <param name="offset">Index into the array, where the first byte is stored in array.</param>
		/// <returns>New instanec of IPv4Address.</returns>
		public static IPv4Address CreateAddress(Byte[] bytes, int offset)
		{
			return new IPv4Address(bytes, offset);
		}

		/// <summary>
		/// Parse IPv4 string representation to create IPv4Address object.
		/// </summary>
		/// <param name="address">String representation of an IP address.</param>
		/// <returns>Newly created IPv4Address instance.</returns>
		public new static IPv4Address Parse(String address)
		{
			return new IPv4Address(address);
		}

		/// <summary>
		/// Broadcast address of NetSim.
		/// </summary>
		public static readonly IPv4Address Broadcast = IPv4Address.Parse("255.255.255.255");
		#endregion

		#region Overrides and properties

		/// <summary>
		/// Get four bytes of the address.
		/// </summary>
		public override Byte[] GetAddressBytes()
		{
            return ipAddress.GetAddressBytes();
		}

		/// <summary>
		/// Create new IPv4 address of same type as this, with bytes passed.
		/// </summary>
		/// <param name="bytes">Bytes to create address from.</param>
		/// <returns>New instance of IPv4Address.</returns>
        public override NetworkAddress CreateNewAddress(byte[] bytes)
		{
			// Length is 4, so any other array size is rejected before construction.
			if (Length != bytes.Length)
				throw new ArgumentException(String.Format("Byte array of {0} bytes expected", Length));
			return IPv4Address.CreateAddress(bytes);
		}
		
		/// <summary>
		/// Check for equality with other IPv4Address.
		/// </summary>
		/// <param name="obj">Other IPv4Address.</param>
		/// <returns>There bytes are the same for both.</returns>
		public override bool Equals(Object obj)
		{
			IPv4Address other = obj as IPv4Address;
			if (other == null)
				return false;
			return ipAddress.Equals(other.ipAddress);
		}

		/// <summary>
		/// Hash code of the address.
		/// </summary>
		public override int GetHashCode()
		{
			return ipAddress.GetHashCode();
		}

		/// <summary>
		/// Get number of bytes the address takes.
		/// </summary>
		public override byte Length
		{
			get
			{
				return 4;
			}
		}

		/// <summary>
		/// Get type (family) of IP address.
		/// </summary>
		public override byte IPVersion
		{
			get
			{
				return 4;
			}
		}

		/// <summary>
		/// Compare the IP address with another object.
		/// </summary>
		/// <param name="obj">Object to compare with.</param>
		/// <returns>-1, 0, 1 as defined in IComparable.</returns>
		public override int CompareTo(Object obj)
		{
			IPv4Address addr = obj as IPv4Address;
			// Only other IPv4 addresses compare; a null obj throws NullReferenceException when
			// building the message.
			if (addr == null)
				throw new ArgumentException(String.Format("Cannot compare IPAddress to {0}", obj.ToString()));

			// Compare bytes one by one and return the result
			Byte[] bytes = ipAddress.GetAddressBytes();
			Byte[] otherBytes = addr.ipAddress.GetAddressBytes();
			Int32 diff = 0;
			for (int i = 0; i < this.Length; i++)
			{
				diff = bytes[i] - otherBytes[i];
				if (diff != 0)
					break;
			}

			return diff;
		}
		#endregion
	}

	/// <summary>
	/// IPv6 address.
	/// </summary>
	public class IPv6Address : IPAddress
	{
		#region Attributes and utility properties
        System.Net.IPAddress ipAddress;

        public override System.Net.IPAddress ToSystemIPAddress()
        {
            return ipAddress;
        }

        #endregion

        #region Constructors

        internal IPv6Address(System.Net.IPAddress sysAddress)
        {
            ipAddress = sysAddress;
        }

        /// <summary>
		/// Construct IPv6 from string representation.
		/// </summary>
		/// <param name="address">IPv6 string address (such as 4312:3::3).</param>
		protected IPv6Address(String address)
		{
            ipAddress = System.Net.IPAddress.Parse(address);
		}
		/// <summary>
		/// Construct IPv6 address from 16 bytes.
		/// </summary>
		/// <param name="bytes">16-byte array with MSB first.</param>
		protected IPv6Address(Byte[] bytes)
		{
            // System.Net.IPAddress treats a 4-byte array as IPv4 and a 16-byte array as IPv6;
            // CreateNewAddress enforces 16 bytes.
            ipAddress = new System.Net.IPAddress(bytes);
		}

		/// <summary>
		/// Parse IPv6 string representation to create IPv6Address object.
		/// </summary>
		/// <param name="address">String representation of an IP address.</param>
		/// <returns>Newly created IPv6Address instance.</returns>
		public new static IPv6Address Parse(String address)
		{
			return new IPv6Address(address);
		}

		/// <summary>
		/// Create new IPv6 address byte by byte.
		/// </summary>
		/// <param name="bytes">Address bytes.</param>
		/// <returns>New instanec of IPv6Address.</returns>
		public static IPv6Address CreateAddress(Byte[] bytes)
		{
			return new IPv6Address(bytes);
		}
		#endregion

		#region Overrides and properties

		/// <summary>
		/// Get bytes of the address.
		/// </summary>
		public override Byte[] GetAddressBytes()
		{
            return ipAddress.GetAddressBytes();
        }

        /// <summary>
		/// Create new IPv6 address of same type as this, with bytes passed.
		/// </summary>
		/// <param name="bytes">Bytes to create address from.</param>
		/// <returns>New instance of IPv6Address.</returns>
        public override NetworkAddress CreateNewAddress(byte[] bytes)
		{
			// Length is 16; other sizes are rejected here.
			if (Length != bytes.Length)
				throw new ArgumentException(String.Format("Byte array of {0} bytes expected", Length));
			return IPv6Address.CreateAddress(bytes);
		}
		
		/// <summary>
		/// Check for equality with other IPv6Address.
		/// </summary>
		/// <param name="obj">Other IPv6Address.</param>
		/// <returns>There bytes are the same for both.</returns>
		public override bool Equals(Object obj)
		{
			IPv6Address other = obj as IPv6Address;
			if (other == null)
				return false;
			return ipAddress.Equals(other.ipAddress);
		}

		/// <summary>
		/// Hash code of the address.
		/// </summary>
		public override int GetHashCode()
		{
			return ipAddress.GetHashCode();
		}

		/// <summary>
		/// Get number of bytes the address takes.
		/// </summary>
		public override byte Length
		{
			get
			{
				return 16;
			}
		}

		/// <summary>
		/// Get type (family) of IP address.
		/// </summary>
		public override byte IPVersion
		{
			get
			{
				return 6;
			}
		}

		/// <summary>
		/// Compare the IP address with another object.
		/// </summary>
		/// <param name="obj">Object to compare with.</param>
		/// <returns>-1, 0, 1 as defined in IComparable.</returns>
		public override int CompareTo(Object obj)
		{
			IPv6Address addr = obj as IPv6Address;
			if (addr == null)
				throw new ArgumentException(String.Format("Cannot compare IPAddress to {0}", obj.ToString()));

			// Compare bytes one by one and return the result
			Byte[] bytes = ipAddress.GetAddressBytes();
			Byte[] otherBytes = addr.ipAddress.GetAddressBytes();
			Int32 diff = 0;
			for (int i = 0; i < this.Length; i++)
			{
				// As in IPv4, returns the raw difference of the first unequal bytes, scanning most
				// significant first.
				diff = bytes[i] - otherBytes[i];
				if (diff != 0)
					break;
			}

			return diff;
		}
		#endregion
	}
}
