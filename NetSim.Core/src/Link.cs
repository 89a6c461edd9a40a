using System;
using System.Collections;
using System.Threading;

namespace NetSim.Core
{
	/// <summary>
	/// Summary description for Link.
	/// </summary>
	public abstract class Link : StructureObject
	{
		protected ArrayList adapters;
		
		/// <summary>
		/// True if the link is enabled, false if disabled (does not transport packets
		/// from one to another attached node)
		/// </summary>
		public override bool Enabled
		{
			get { return this.enabled; }
			set { this.enabled = value; }
		}

		public override bool CanDisable
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Maximum number of adapters connected to this link.. Attempt to connect
		/// more will result in an exception
		/// </summary>
		public int MaxAdapters
		{
			get { return this.maxAdapters; }
			set { this.maxAdapters = value; }
		}

		private bool enabled = true;
		private int maxAdapters = int.MaxValue;

		public Link()
		{
			adapters = new ArrayList();
			Name = String.Empty;
			MaxAdapters = int.MaxValue;
		}

		public void RegisterAdapter(IAdapter adapter)
		{
			// Checking the count and adding under one lock keeps concurrent registrations within
			// MaxAdapters.
			lock(adapters.SyncRoot)
			{
				if (adapters.Count >= MaxAdapters)
					throw new InvalidOperationException("Maximum number of adapters exceeded.");
				adapters.Add(adapter);
			}
		}

		public void DeregisterAdapter(IAdapter adapter)
		{
			lock(adapters.SyncRoot)
			{
				adapters.Remove(adapter);
			}
		}

		public virtual void SendPacket(IAdapter adapter, Packet p)
		{
			if (!Enabled)
			{
				// packet disappears if the link is disabled
				return;
			}
			try
			{
				// Each attached adapter, the sender included, gets its own work item. If the list
				// changes during the loop, the InvalidOperationException is swallowed and adapters
				// not yet queued miss this packet.
				foreach(IAdapter a in adapters)
					ManagedThreadPool.QueueUserWorkItem(new WaitCallback(SendPacketCallback),
						new SendPacketState(a, p));
			} 
			catch (InvalidOperationException)
			{
				// ignored
			}
		}

		protected virtual void SendPacketCallback(object state)
		{
			SendPacketState s = (SendPacketState) state;
			// Runs on a pool thread, so ReceivePacket on different adapters can run concurrently.
			s.Adapter.ReceivePacket(s.Packet);
		}

		public class SendPacketState
		{
			public Packet Packet;
			public IAdapter Adapter;

			public SendPacketState(IAdapter adapter, Packet packet)
			{
				this.Adapter = adapter;
				this.Packet = packet;
			}
		}
	}
}
