using System;

namespace NetSim.Core
{
	/// <summary>
	/// A class representing an entry of a priority queue
	/// </summary>
	public class PriorityQueueEntry : IPriorityQueueEntry, IComparable
	{
		/// <summary>
		/// Ordering and hash go by Key alone; Value takes no part.
		/// </summary>
		private IComparable _key;
		private object _value;

		/// <summary>
		/// The key (in this case the priority)
		/// </summary>
		public IComparable Key
		{
			get { return this._key; }
			set { this._key = value; }
		}

		/// <summary>
		/// The value is the datum associated with a given key 
		/// </summary>
		public object Value
		{
			get { return this._value; }
			set { this._value = value; }
		}

		/// <summary>
		/// Construcs an entry
		/// </summary>
		/// <param name="key">The entry's priority (an IComparable)</param>
		/// <param name="value">The actual data to be inserted</param> 
		public PriorityQueueEntry(IComparable key, object value)
		{
			// A boxed Int32 key is rejected with a plain Exception. Other IComparable keys,
			// including null, are accepted.
			if (key is Int32)
			{
				throw new Exception();
			}
			this.Key = key;
			this.Value = value;
		}

		#region Object methods overrides

		/// <summary>
		/// Two entries equal each other iff they hold the same key
		/// </summary>
		/// <param name="ob">The object to compare with</param>
		/// <returns>true if ob is an entry equal to me</returns>
		public override bool Equals(object ob)
		{
			if (ob is PriorityQueueEntry)
			{
				PriorityQueueEntry pqeOb = (PriorityQueueEntry)ob;
				return object.Equals(this.Key, pqeOb.Key);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// this entry's hash code
		/// </summary>
		/// <returns>the hash code</returns>
		public override int GetHashCode()
		{
			// Key must be non-null here, or this throws NullReferenceException.
			return this.Key.GetHashCode();
		}
		#endregion


		#region IComparable Members

		/// <summary>
		/// A helper method enabling priority queues to compare
		/// entries in order to figure out with which to return
		/// </summary>
		/// <param name="obj">The object to compare with</param>
		/// <returns>negative if smaller, zero if equal, positive if greater</returns>
		public int CompareTo(object obj)
		{
			if (obj is PriorityQueueEntry)
			{
				PriorityQueueEntry pqeOb = (PriorityQueueEntry)obj;
				// Order comes from the key's own CompareTo. Comparing with anything other than an
				// entry throws.
				return this.Key.CompareTo(pqeOb.Key);
			}
			else
			{
				throw new ArgumentException("Object to compare with is not a PriorityQueueEntry");
			}
		}

		#endregion

	}
}
