using System;
using System.Collections;

namespace NetSim.Library.Modules
{
	/// <summary>
	/// Routing table.
	/// </summary>
	public class RoutingTable: IEnumerable
	{
		/// <summary>
		/// Routing table entry.
		/// </summary>
		public class Entry
		{
			/// <summary>
			/// Network.
			/// </summary>
			public IPAddress Network;
			
			/// <summary>
			/// Mask.
			/// </summary>
			public IPAddress Mask;

			/// <summary>
			/// Gateway. For a direct route, this is null.
			/// </summary>
			public IPAddress Gateway;

			/// <summary>
			/// A device name. Must equal to the name of a output interface.
			/// </summary>
			public string Device;

			/// <summary>
			/// Anything, can be used by clients of the RoutingTable class - just for ROUTING ALGORITHM.
			/// </summary>
			public object PrivateData;

			/// <summary>
			/// Constructor.
			/// </summary>
			public Entry()
			{

			}

			/// <summary>
			/// Constructor.
			/// </summary>
			public Entry(IPAddress network, IPAddress mask, IPAddress gateway, string device)
			{
				Network = network;
				Mask = mask;
				Gateway = gateway;
				Device = device;
			}
		}
		/// <summary>
		/// Callers that enumerate the table should lock this root.
		/// </summary>
		public object SyncRoot{get{return routes.SyncRoot;}}
		
		// sorted by masks
		private Core.SortedList2 routes;
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public RoutingTable()
		{
			// Entries are keyed by mask in a sorted list, so routes with longer masks come later.
			routes = Core.SortedList2.Synchronized(new Core.SortedList2());
		}



		/// <summary>
		/// Add a route.
		/// </summary>
		public void Add(Entry e)
		{
			// Several routes can share one mask, depending on how SortedList2 treats equal keys.
			routes.Add(e.Mask, e);
		}



		/// <summary>
		/// Removes a route.
		/// </summary>
		public void Remove(Entry e)
		{
			lock(SyncRoot)
			{
				int index = routes.IndexOfValue(e);
				if(index >= 0) routes.RemoveAt(index);
			}
		}



		/// <summary>
		/// Gets the most suitable route to an address.
		/// </summary>
		/// <remarks>The lock(SyncRoot) should be performed in all methods below.</remarks>
		public Entry Get(IPAddress addr)
		{

			lock(SyncRoot)
			{
				// Searches from the highest mask down, so the most specific matching route wins
				// (longest-prefix match).
				for(int i = routes.Count-1; i >= 0; i--)
				{
					Entry e = (Entry)routes.GetByIndex(i);
					if(IPAddress.IsInNetwork(addr, e.Network, e.Mask))
						return e;
				}
				return null;
			}
		}



		/// <summary>
		/// Gets the route to some network and mask.
		/// </summary>
		public Entry Get(IPAddress network, IPAddress mask)
		{
			lock(SyncRoot)
			{
				for(int i = routes.Count-1; i >= 0; i--)
				{
					Entry e = (Entry)routes.GetByIndex(i);
					// Needs an exact mask match; network only has to fall inside the entry's
					// network.
					if(e.Mask.Equals(mask) && IPAddress.IsInNetwork(network, e.Network, e.Mask))
						return e;
				}
				return null;
			}
		}




		/// <summary>
		/// Gets the enumerator.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return new Enumerator(((IEnumerable)routes).GetEnumerator());
		}





		/// <summary>
		/// Exactly what it is.
		/// </summary>
		public class Enumerator: IEnumerator
		{
			private IEnumerator innerEnumerator;


			/// <summary>
			/// Constructor.
			/// </summary>
			public Enumerator(IEnumerator innerEnumerator)
			{
				this.innerEnumerator = innerEnumerator;
			}

			/// <summary>
			/// Resets enumerations.
			/// </summary>
			public void Reset()
			{
				innerEnumerator.Reset();
			}

			/// <summary>
			/// Gets the current entry.
			/// </summary>
			public object Current
			{
				get{return innerEnumerator.Current;}
			}

			/// <summary>
			/// Moves to the next entry. Returns true if next entry exists.
			/// </summary>
			public bool MoveNext()
			{
				return innerEnumerator.MoveNext();
			}
		}
	}	
}
