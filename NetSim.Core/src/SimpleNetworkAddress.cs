using System.Diagnostics;

namespace NetSim.Core
{
	/// <summary>
	/// Summary description for SimpleNetworkAddress.
	/// </summary>
	public abstract class SimpleNetworkAddress : NetworkAddress
	{
		/// <summary>
		/// Equality and hash go by number alone, so two addresses of different subclasses with the
		/// same number are equal.
		/// </summary>
		protected uint number;

		public override bool Equals(object obj)
		{
			SimpleNetworkAddress snaObj = obj as SimpleNetworkAddress;
			if (snaObj == null)
				return false;
			else
				return (this.number == snaObj.number);
		}

		public override int GetHashCode()
		{
			// Numbers above int.MaxValue become negative hashes, which Hashtable accepts.
			return (int)(this.number);
		}

		/// <summary>
		/// the length of the simple address
		/// </summary>
		public override byte Length
		{
			get { return 4; }
		}

		/// <summary>
		/// Get numeric representation in bytes. Big endianity
		/// </summary>
		/// <returns></returns>
		public override byte[] GetAddressBytes()
		{
			// Four big-endian bytes. For example, number 258 gives 0, 0, 1, 2.
			ByteArrayList bal = new ByteArrayList(4);
			bal.AddUInt32(this.number);
			return bal.Bytes;
		}

		public override NetworkAddress CreateNewAddress(byte[] bytes)
		{
			Debug.Fail("Should not be called.");
			return null;
		}
	}
}
