using System;
using System.Collections;

namespace NetSim.Core
{
	/// <summary>
	/// A collection of bytes. It is possible to add more than the collection was created for.
	/// </summary>
	public class ByteArrayList : ICollection
	{
		/// <summary>
		/// The array never grows. AddByte, AddBytes, AddUInt16 and AddUInt32 write at position, so
		/// writing past Capacity throws IndexOutOfRangeException or ArgumentException.
		/// </summary>
		private byte[] data;

		public byte[] Bytes
		{
			get { return data; }
		}

		private int position = 0;

		public ByteArrayList(int capacity)
		{
			data = new byte[capacity];
		}

		public void Clear()
		{
			// Zeroes the whole buffer, not just the first Count bytes, so Bytes shows no data from
			// before the Clear.
			position = 0;
			for (int i = 0; i < data.Length; i++)
				data[i] = 0;
		}

		public void AddByte(byte b)
		{
			data[position] = b;
			position++;
		}

		public void AddBytes(byte[] array)
		{
			AddBytes(array, 0, array.Length);
		}

		public void AddBytes(byte[] array, int offset, int len)
		{
			Buffer.BlockCopy(array, offset, data, position, len);
			position += len;
		}

		public void AddUInt16(UInt16 value)
		{
			// Big-endian, high byte first. For example, 0x1234 is written as 0x12, 0x34.
			data[position] = (byte)(value / 256);
			data[position + 1] = (byte)(value % 256);
			position += 2;
		}

		public void AddUInt32(UInt32 value)
		{
			// Fills from the last byte backwards, so the result is big-endian. For example,
			// 0x01020304 becomes 01 02 03 04.
			data[position + 3] = (byte)(value % 256);
			value = value / 256;
			data[position + 2] = (byte)(value % 256);
			value = value / 256;
			data[position + 1] = (byte)(value % 256);
			value = value / 256;
			data[position] = (byte)value;
			position += 4;
		}

		/// <summary>
		/// Method is intended to compute one complement on whole object.
		/// It will process entire area as broken words. Last byte will be added to
		/// the end of the area. If it is big endian architecture, it will shift it
		/// to the left, and if it is little endian, it will be in normal order.
		/// </summary>
		/// <param name="startAt">begining index of are</param>
		/// <param name="bytesCount">number of bytes to process</param>
		/// <returns>sum of processed area, without ones complement to it</returns>
		public UInt32 SumForOneComplementComputation(int startAt, int bytesCount)
		{
			// Sums big-endian 16-bit words without folding. An odd last byte becomes the high byte
			// of a word whose low byte is zero. For example, bytes 01 02 03 give 0x0102 + 0x0300 =
			// 0x0402. A count of zero or less returns 0.
			UInt32 sum = 0;

			while (bytesCount > 0)
			{
				UInt32 temp;
				temp = data[startAt++];
				bytesCount--;
				temp <<= 8;
				temp += bytesCount > 0 ? data[startAt++] : (UInt32) 0;
				// For an odd count this reaches -1, which also ends the loop.
				bytesCount--;
				sum += temp;
			}
			return sum;
		}

		/// <summary>
		/// Computes Internet one complement checksum from bytes in container
		/// </summary>
		/// <param name="startAt">Start in container</param>
		/// <param name="bytesCount">How many bytes</param>
		/// <returns>calculated checksum</returns>
		public UInt16 OneComplementChecksum(int startAt, int bytesCount)
		{
			return OneComplementChecksum(startAt, bytesCount, 0);
		}

		public UInt16 OneComplementChecksum(int startAt, int bytesCount, UInt32 addToChecksum)
		{
			return OneComplementChecksum(data, startAt, bytesCount, addToChecksum);
		}


		public static UInt16 OneComplementChecksum(byte[] data, int startAt, int bytesCount, UInt32 addToChecksum)
		{
			// A non-zero seed lets a caller include a sum taken elsewhere, for example one from
			// SumForOneComplementComputation.
			UInt32 checksum = addToChecksum;
			while (bytesCount > 0)
			{
				UInt32 temp;
				temp = data[startAt++];
				bytesCount--;
				temp <<= 8;
				temp += bytesCount > 0 ? data[startAt++] : (UInt32)0;
				bytesCount--;
				checksum += temp;
			}

			// Fold 32-bit sum to 16 bits
			checksum = (checksum & 0xffff) + (checksum >> 16);
			// The first fold can carry again, so a second fold is needed. For example, 0x0001FFFF
			// folds to 0x10000 and then to 0x0001.
			checksum = (checksum & 0xffff) + (checksum >> 16);

			// An all-zero range gives 0xFFFF.
			return (UInt16)(~(checksum) & 0xffff);
		}


		public void SetUInt16(int startAt, UInt16 value)
		{
			data[startAt] = (byte)(value / 256);
			data[startAt + 1] = (byte)(value % 256);
		}

		public static UInt16 ToUInt16(byte[] data, int offset)
		{
			// Reads the big-endian order that SetUInt16 and AddUInt16 write.
			return (UInt16)(data[offset] * 256 + data[offset + 1]);
		}

		public static UInt32 ToUInt32(byte[] data, int offset)
		{
			UInt32 r = data[offset];
			r *= 256;
			r += data[offset + 1];
			r *= 256;
			r += data[offset + 2];
			r *= 256;
			r += data[offset + 3];
			return r;
		}

		public static bool IsEqual(byte[] arr1, byte[] arr2)
		{
			if (arr1.Length != arr2.Length)
				return false;

			for (int i = 0; i < arr1.Length; i++)
			if (arr1[i] != arr2[i])
				return false;

			return true;
		}
	
		#region ICollection Members

		public int Capacity
		{
			get { return data.Length; }
		}

		public bool IsSynchronized
		{
			get { return false; }
		}

		public int Count
		{
			get { return position; }
		}

		public void CopyTo(Array array, int index)
		{
			// Copies only the Count bytes written so far. Buffer.BlockCopy needs an array of a
			// primitive type.
			Buffer.BlockCopy(data, 0, array, index, this.position);
		}

		public object SyncRoot
		{
			get { return null; }
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			// Walks the whole Capacity, including bytes past Count that were never written.
			return this.data.GetEnumerator();
		}
		#endregion
	}
}
