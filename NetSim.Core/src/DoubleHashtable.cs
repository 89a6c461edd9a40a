using System;
using System.Collections;

namespace NetSim.Core
{
	/// <summary>
	/// A hashtable in which both keys and values are unique and allow to search for the both (unlike
	/// Hashtable allowing searching for its key only).
	/// </summary>
	public class DoubleHashtable
	{
		/// <summary>
		/// The two tables mirror each other: every key maps to its value and every value maps back
		/// to its key. AddInternal checks both tables before touching either, so a rejected Add
		/// leaves both unchanged.
		/// </summary>
		private Hashtable keysToValues;
		private Hashtable valuesToKeys;

		private object syncRoot;

		/// <summary>
		/// SyncRoot(for use in 'lock(syncRoot)' blocks)
		/// </summary>
		public virtual Object SyncRoot { get { return syncRoot; } }
		private bool isSynchronized;

		/// <summary>
		/// Is Syncronizeed
		/// </summary>
		public bool IsSynchronized { get { return isSynchronized; } }

		/// <summary>
		/// Make a syncronized list
		/// </summary>
		/// <param name="table"></param>
		/// <returns></returns>
		public static DoubleHashtable Synchronized(DoubleHashtable table)
		{
			// The wrapper shares the tables and syncRoot with the given instance, so both see the
			// same entries.
			return new DoubleHashtable(
				table.keysToValues,
				table.valuesToKeys,
				table.syncRoot);
		}

		private DoubleHashtable(Hashtable keysToValues, Hashtable valuesToKeys, Object syncRoot)
		{
			this.keysToValues = keysToValues;
			this.valuesToKeys = valuesToKeys;
			this.syncRoot = syncRoot;
			isSynchronized = true;
		}

		public DoubleHashtable()
		{
			keysToValues = new Hashtable();
			valuesToKeys = new Hashtable();
			syncRoot = new Object();
			isSynchronized = false;
		}

		public DoubleHashtable(int capacity)
		{
			keysToValues = new Hashtable(capacity);
			valuesToKeys = new Hashtable(capacity);
			syncRoot = new Object();
			isSynchronized = false;
		}


		/// <summary>
		/// Add a key-value pair to the Hashtable, throws exceptions if the key
		/// or the value are already in the Hashtable
		/// </summary>
		public void Add(object key, object value)
		{
			// Add takes syncRoot in a synchronized wrapper, the Remove methods always. GetValue and
			// GetKey run without it.
			if (isSynchronized == true)
			{
				lock (syncRoot)
				{
					AddInternal(key, value);
				}
			}
			else
			{
				AddInternal(key, value);
			}
		}

		private void AddInternal(object key, object value)
		{
			// Nulls are refused, so neither table ever holds null. The Remove methods rely on this
			// to read a null lookup as "absent".
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (keysToValues.Contains(key))
			{
				throw new ArgumentException("Key is already present", "key");
			}
			if (valuesToKeys.Contains(value))
			{
				throw new ArgumentException("Value is already present", "value");
			}

			keysToValues.Add(key, value);
			valuesToKeys.Add(value, key);
		}

		public object GetValue(object key)
		{
			return keysToValues[key];
		}

		public object GetKey(object value)
		{
			return valuesToKeys[value];
		}

		public void RemoveByKey(object key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			lock (syncRoot)
			{
				// A missing key gives null here, so removing an absent key changes nothing.
				object value = keysToValues[key];
				if (value != null) // hashtable can contain null values
				{
					valuesToKeys.Remove(value);
				}
				keysToValues.Remove(key);
			}
		}

		public void RemoveByValue(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			lock (syncRoot)
			{
				object key = valuesToKeys[value];
				if (key != null) // hashtable can contain null values
				{
					keysToValues.Remove(key);
				}
				valuesToKeys.Remove(value);
			}
		}
	}
}
