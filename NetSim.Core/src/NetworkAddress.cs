using System;
using System.Text;
using System.Diagnostics;

namespace NetSim.Core
{
	/// <summary>
	/// All addresses (IP, LinkLayer etc.) should inherit from this class
	/// </summary>
	public abstract class NetworkAddress
	{
		/// <summary>
		/// The length of the address in bytes
		/// </summary>
		public abstract byte Length
		{
			get;
		}

		// ------------------------------------------------------------------------------------

		#region Object method overrides

		/// <summary>
		/// (overrides Object.Equals)
		/// Derived classes must override this method.
		/// </summary>
		/// <returns>True if both addresses represent the same network address</returns>
		public override bool Equals(object obj)
		{
			// Debug.Fail acts only in debug builds; elsewhere the base returns false and 0 without
			// notice. Subclasses override both members, because Adapter compares addresses with
			// Equals.
			Debug.Fail("NetworkAddress descendant does not override Equals()");
			return false;
		}
		/// <summary>
		/// (overrides Object.GetHashCode)
		/// Derived classes must override this method.
		/// </summary>
		/// <returns>The hash code for this address</returns>
		public override int GetHashCode()
		{
			Debug.Fail("NetworkAddress descendant does not override GetHashCode()");
			return 0;
		}

		/// <summary>
		/// A textual representation of the address in x.x.x.x, where the x
		/// are the decimal number values of the individual octets.
		/// </summary>
		/// <returns>String containing the address.</returns>
		public override string ToString()
		{
			byte[] bytes = GetAddressBytes();
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				if (i > 0)
					sb.Append('.');
				sb.Append(bytes[i]);
			}
			return sb.ToString();
		}

		#endregion

		/// <summary>
		/// Returns the loopback of this type
		/// </summary>
		public virtual NetworkAddress Loopback
		{
			// null means the type has no loopback address.
			get { return null; }
		}

		public abstract byte[] GetAddressBytes();


		/// <summary>
		/// Create an address from bytes
		/// </summary>
		/// <returns></returns>
		public abstract NetworkAddress CreateNewAddress(byte[] bytes);

		/// <summary>
		/// Creates NetSim.Core.Packet.PacketGroup based on the family specified in the .xml
		/// </summary>
		public abstract Packet.PacketGroup PacketGroup
		{
			get;
		}

		/// <summary>
		/// Creates NetSim.Core.Packet.PacketGroup based on the family specified in the .xml
		/// </summary>
		public abstract int PacketType
		{
			get;
		}

		protected NetworkAddress()
		{
		}
	}
}
