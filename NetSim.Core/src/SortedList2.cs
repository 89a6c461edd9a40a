using System;
using System.Collections;

namespace NetSim.Core
{
	/// <summary>
	/// A simple sorted list, using insertion sort. It's both a collection and a
	/// container. It's possible to get stuff from the container only by its index.
	/// </summary>
	public class SortedList2 : ICollection
	{
		/// <summary>
		/// innerKeys and innerList are parallel: index i in one belongs to index i in the other.
		/// Every insert and remove touches both at the same index.
		/// </summary>
		private ArrayList innerKeys;
		private ArrayList innerList;
		// The collections need a copy of the original object, because the way
		// synchronization is done - ArrayList copy (like this 2 ArrayLists) is
		// synchronized, while the original one is not, but the SyncRoot is the same
		// for the both.
		private SortedList2 innerNotSynchronized = null;

		/// <summary>
		/// Create a simple sorted list
		/// </summary>
		public SortedList2()
		{
			innerList = new ArrayList();
			innerKeys = new ArrayList();
		}

		/// <summary>
		/// Inner constructor for synchronization.
		/// </summary>
		private SortedList2(SortedList2 innerNotSynchronized)
		{
			// The inner lists wrap the original's lists, so both objects share one storage and one
			// SyncRoot.
			this.innerNotSynchronized = innerNotSynchronized;
			this.innerKeys = ArrayList.Synchronized(innerNotSynchronized.innerKeys);
			this.innerList = ArrayList.Synchronized(innerNotSynchronized.innerList);
		}

		/// <summary>
		/// Add an object to the list.
		/// </summary>
		/// <param name="key">Key for insertion sort</param>
		/// <param name="value">Item to add to the list</param>
		public void Add(IComparable key, object value)
		{
			// Forwarding under one lock keeps the search and the two inserts together, so no other
			// thread sees the lists out of step.
			if (innerNotSynchronized != null) // wrapped with Synchronized
			{
				lock (SyncRoot)
				{
					innerNotSynchronized.Add(key, value);
				}
			}
			else // true insertion sort
			{
				// binary search through the innerKeys list
				int first = 0;
				// The search covers the half-open range [first, last).
				int last = innerList.Count;
				int position = -1;
				while (first < last)
				{
					// For example, with keys [1, 3, 5], adding 4 moves first to 2 and then last to
					// 2, giving position 2 and keys [1, 3, 4, 5].
					int half = (first + last) / 2;
					int result = key.CompareTo(innerKeys[half]);
					if (result < 0)
					{
						last = half;
					}
					else if (result > 0)
					{
						first = half + 1;
					}
					else // equal, I don't string it anywhere as it's a priority queue
					{
						// An equal key is inserted before the equal entry that was hit, so equal
						// keys do not keep insertion order. For example, adding c(2) to [a(2),
						// b(2)] gives [a, c, b].
						position = half;
						break;
					}
				}
				if (position == -1)
				{
					position = first;
				}
				innerKeys.Insert(position, key);
				innerList.Insert(position, value);
			}
		}

		public int IndexOfValue(object value)
		{
			if (innerNotSynchronized != null) // wrapped with Synchronized
			{
				lock (SyncRoot)
				{
					return innerNotSynchronized.IndexOfValue(value);
				}
			}
			else
			{
				for (int i = 0; i < innerList.Count; i++)
				{
					// Linear scan using Equals of the argument, so a null value throws
					// NullReferenceException.
					if (value.Equals(innerList[i]))
					{
						return i;
					}
				}
				return -1;
			}
		}

		/// <summary>
		/// Remove an object from the list.
		/// </summary>
		/// <param name="index">Index of the item.</param>
		public void RemoveAt(int index)
		{
			if ( innerNotSynchronized != null )  // wrapped with Synchronized
			{
				lock( SyncRoot )
				{
					innerNotSynchronized.RemoveAt(index);
				}
			}
			else
			{
				// Both lists lose the same index, which keeps them aligned.
				innerList.RemoveAt(index);
				innerKeys.RemoveAt(index);
			}
		}

		/// <summary>
		/// Get an object from the list by index.
		/// </summary>
		/// <param name="index">Item index in the list.</param>
		/// <returns>Item at the index.</returns>
		public Object GetByIndex(int index)
		{
			// On a wrapper, an index read earlier can be stale if another thread inserted or
			// removed in the meantime.
			return innerList[index];
		}

		/// <summary>
		/// Number of items in the list
		/// </summary>
		public int Count
		{
			get { return innerList.Count; }
		}

		/// <summary>
		/// True if synchronized (thread safe), false otherwise.
		/// </summary>
		public bool IsSynchronized
		{
			get { return (innerNotSynchronized != null); }
		}

		/// <summary>
		/// Make a thread safe SortedList2 from the list, if it's not already.
		/// </summary>
		/// <param name="list">The list to synchronise</param>
		/// <returns>Synchronized list</returns>
		public static SortedList2 Synchronized(SortedList2 list)
		{
			if (list == null)
			{
				throw new System.ArgumentNullException("list");
			}
			return new SortedList2(list);
		}

		/// <summary>
		/// Root object for synchronization, real <see cref="SyncRoot"/> in
		/// <see cref="ArrayList"/>
		/// </summary>
		public object SyncRoot
		{
			get { return innerList.SyncRoot; }
		}

		/// <summary>
		/// Copy the list items to an array.
		/// </summary>
		/// <param name="array">Array to which copy items.</param>
		/// <param name="index">Where in the <b>target array</b> begin to copy.</param>
		public void CopyTo(Array array, int index)
		{
			if (innerNotSynchronized != null) // wrapped with Synchronized
			{
				lock (SyncRoot)
				{
					innerNotSynchronized.CopyTo(array, index);
				}
			}
			else
			{
				if (array == null)
				{
					throw new ArgumentNullException("array");
				}
				if (index < 0)
				{
					throw new ArgumentOutOfRangeException("index");
				}
				// For example, with Count 3, array length 5 and index 3, only 2 slots are left, so
				// this throws.
				if (array.Rank > 1 || index >= array.Length ||
					(this.Count > array.Length - index))
				{
					throw new ArgumentException("Array is multi-dimensional or not large enough", "array");
				}
				// Only values are copied, in key order; keys are not copied.
				foreach (object value in this)
				{
					array.SetValue(value, index);
					index++;
				}
			}
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.innerList.GetEnumerator();
		}

		#endregion
	}
}
