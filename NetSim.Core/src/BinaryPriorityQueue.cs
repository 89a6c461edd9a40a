/*
 * Keeps entries in an ArrayList laid out as a binary min-heap, where the parent of index i sits at
 * (i - 1) / 2 and its children at 2i + 1 and 2i + 2. Each push wraps the entry with a number from
 * a running counter, and Compare uses it to break key ties by push order. Push moves the new item
 * up the heap. RemoveAt moves the last item into the hole and then up or down, and Pop is
 * RemoveAt(0). The IList view indexes heap positions, so index order is not key order and indexes
 * shift after every push or removal.
 */
using System;
using System.Collections;

namespace NetSim.Core
{
	/// <summary>
	/// A priority queue kept as a binary heap. Peek and Pop give the entry with the smallest key;
	/// entries with equal keys come out in the order they were pushed.
	/// </summary>
	public class BinaryPriorityQueue : IPriorityQueue
	{
		/// <summary>
		/// Pairs an entry with its push number; only Compare reads Sequence.
		/// </summary>
		private class HeapItem
		{
			public IPriorityQueueEntry Entry;
			public long Sequence;
		}

		private ArrayList heap = new ArrayList();
		/// <summary>
		/// Next push number; Clone copies it, so a clone goes on numbering after the original's
		/// last push.
		/// </summary>
		private long nextSequence;

		/// <summary>
		/// Negative when the item at i must come out before the item at j. Example: two entries
		/// with key 5, pushed as numbers 3 and 7, compare on Sequence, so number 3 wins.
		/// </summary>
		private int Compare(int i, int j)
		{
			HeapItem a = (HeapItem)heap[i], b = (HeapItem)heap[j];
			int result = a.Entry.Key.CompareTo(b.Entry.Key);
			return result != 0 ? result : a.Sequence.CompareTo(b.Sequence);
		}

		private void Swap(int i, int j)
		{
			object t = heap[i];
			heap[i] = heap[j];
			heap[j] = t;
		}

		/// <summary>
		/// Returns the index where the entry landed: 0 when it became the earliest.
		/// </summary>
		public int Push(IComparable key, object value)
		{
			return Push(new PriorityQueueEntry(key, value));
		}

		public int Push(IPriorityQueueEntry entry)
		{
			HeapItem item = new HeapItem();
			item.Entry = entry;
			item.Sequence = nextSequence++;
			// ArrayList.Add returns the new last index, and the item climbs from there while it
			// beats its parent. Example: with 6 items, the new one lands at 6 and is compared with
			// index 2, then with 0.
			int i = heap.Add(item);
			while (i > 0 && Compare(i, (i - 1) / 2) < 0)
			{
				Swap(i, (i - 1) / 2);
				i = (i - 1) / 2;
			}
			return i;
		}

		public object Pop()
		{
			if (heap.Count == 0)
				throw new InvalidOperationException("The priority queue is empty.");
			IPriorityQueueEntry result = ((HeapItem)heap[0]).Entry;
			// RemoveAt restores the heap order before Pop returns the entry.
			RemoveAt(0);
			return result;
		}

		public object Peek()
		{
			if (heap.Count == 0)
				throw new InvalidOperationException("The priority queue is empty.");
			return ((HeapItem)heap[0]).Entry;
		}

		private void SiftDown(int i)
		{
			while (true)
			{
				// Picks the smallest of i and its two children; the item stops sinking once
				// neither child beats it.
				int smallest = i, left = 2 * i + 1, right = left + 1;
				if (left < heap.Count && Compare(left, smallest) < 0)
					smallest = left;
				if (right < heap.Count && Compare(right, smallest) < 0)
					smallest = right;
				if (smallest == i)
					return;
				Swap(i, smallest);
				i = smallest;
			}
		}

		#region IList Members

		public bool IsReadOnly { get { return false; } }

		public object this[int index]
		{
			get { return ((HeapItem)heap[index]).Entry; }
			set { throw new NotSupportedException(); }
		}

		public void RemoveAt(int index)
		{
			// The last item fills the hole. It may beat its new parent and move up, or lose to a
			// child and move down. Removing the last index itself only drops it, and the index <
			// Count check then skips both loops.
			int last = heap.Count - 1;
			Swap(index, last);
			heap.RemoveAt(last);
			if (index < heap.Count)
			{
				while (index > 0 && Compare(index, (index - 1) / 2) < 0)
				{
					Swap(index, (index - 1) / 2);
					index = (index - 1) / 2;
				}
				SiftDown(index);
			}
		}

		public void Insert(int index, object value)
		{
			throw new NotSupportedException();
		}

		public void Remove(object value)
		{
			int index = IndexOf(value);
			if (index >= 0)
				RemoveAt(index);
		}

		public bool Contains(object value)
		{
			return IndexOf(value) >= 0;
		}

		public void Clear()
		{
			heap.Clear();
		}

		/// <summary>
		/// Matches the wrapped entries by reference, scanning in heap order.
		/// </summary>
		public int IndexOf(object value)
		{
			for (int i = 0; i < heap.Count; i++)
				if (((HeapItem)heap[i]).Entry == value)
					return i;
			return -1;
		}

		public int Add(object value)
		{
			// The value must be an IPriorityQueueEntry, or the cast throws.
			return Push((IPriorityQueueEntry)value);
		}

		public bool IsFixedSize { get { return false; } }

		#endregion

		#region ICollection Members

		public bool IsSynchronized { get { return false; } }

		public int Count { get { return heap.Count; } }

		public void CopyTo(Array array, int index)
		{
			for (int i = 0; i < heap.Count; i++)
				array.SetValue(((HeapItem)heap[i]).Entry, index + i);
		}

		public object SyncRoot { get { return heap.SyncRoot; } }

		#endregion

		public IEnumerator GetEnumerator()
		{
			// Yields entries in heap order, not sorted by key.
			foreach (HeapItem item in heap)
				yield return item.Entry;
		}

		public object Clone()
		{
			BinaryPriorityQueue clone = new BinaryPriorityQueue();
			// The new wrappers keep the sequence numbers, so ties still come out in the original
			// push order; the entries themselves are shared with the original.
			clone.heap = new ArrayList(heap.Count);
			foreach (HeapItem item in heap)
			{
				HeapItem copy = new HeapItem();
				copy.Entry = item.Entry;
				copy.Sequence = item.Sequence;
				clone.heap.Add(copy);
			}
			clone.nextSequence = nextSequence;
			return clone;
		}
	}
}
