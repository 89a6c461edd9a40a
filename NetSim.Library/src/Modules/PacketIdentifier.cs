using System;
using System.Collections;
using Tamir.IPLib;

using NetSim.Core;

namespace NetSim.Library.Modules
{
	/// <summary>
	/// Remembers packets by checksum and first bytes so that they can be recognized later.
	/// </summary>
	public class PacketIdentifier
	{
		private class Entry
		{
			public long Expires;
			public byte[] Bytes = new byte[20];
			private ushort Checksum;
			public Entry(byte[] bytes, long expires, ushort checksum)
			{
				int length = Math.Min(bytes.Length, Bytes.Length);
				System.Buffer.BlockCopy(bytes, 0, Bytes, 0, length);
				Expires = expires;
				Checksum = checksum;
			}

			/// <summary>
			/// Compares the beginning of data buffer whether it equals the stored bytes
			/// </summary>
			/// <param name="data">
			/// Data buffer
			/// </param>
			/// <returns>
			/// Returns true if stored bytes equal the beggining of the data buffer, false otherwise.
			/// </returns>
			public bool Compare(byte[] data)
			{
				int length = Math.Min(data.Length, Bytes.Length);

				for (int i = 0; i < length; i++)
					if (data[i] != Bytes[i]) return false;
				return true;
			}

			public override bool Equals(object obj)
			{
				Entry e = obj as Entry;
				if (e == null) return false;

				if (Checksum != e.Checksum) return false;	// first lets compare all 16bits
				// if the checksums are the same compare the bytes
				for (int i = 0; i < Bytes.Length; i++)
					if (e.Bytes[i] != Bytes[i]) return false;
				return true;
			}

			public override int GetHashCode()
			{
				ushort checksum = ByteArrayList.OneComplementChecksum(Bytes, 0, Bytes.Length, 0);

				return checksum << 16 | Checksum;
			}
		}


		private Hashtable entries;
		private long timeout;

		/// <summary>
		/// Constructor
		/// <summary>
		/// <param name="timeout">
		/// Entry timeout
		/// </param>
		public PacketIdentifier(long timeout)
		{
			this.timeout = timeout;
			entries = Hashtable.Synchronized(new Hashtable());
		}

		/// <summary>
		/// Inserts first 20 bytes of the buffer
		/// </summary>
		/// <param name="data">
		/// The data to store
		/// </param>
		public void Insert(byte[] data)
		{
			ushort checksum = ByteArrayList.OneComplementChecksum(data, 0, data.Length, 0);
			entries[checksum] = new Entry(data, 0L, checksum);
		}

		/// <summary>
		/// Checks whether the beingging of the buffer equals any of stored entries
		/// <summary>
		/// <param name="data">
		/// Package data to check
		/// </param>
		/// <returns>
		/// True if the beggining of the package equals any of stored entries (and removes the entry), false otherwise.
		/// </returns>
		public bool CheckAndRemove(byte[] data)
		{
			bool equal = false;
			ushort checksum = ByteArrayList.OneComplementChecksum(data, 0, data.Length, 0);

			Entry e = (Entry)entries[checksum];
			if (e != null)
			{
				if (e.Compare(data))
					equal = true;

				entries.Remove(checksum);
			}
			return equal;
		}


	}
}
