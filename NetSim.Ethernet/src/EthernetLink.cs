using System;
using System.Diagnostics;

using NetSim.Core;
using System.Threading;

namespace NetSim.Ethernet
{
	/// <summary>
	/// Abstract class representing basic Ethernet link
	/// </summary>
	public abstract class EthernetLink : Link
	{
		public abstract long Speed { get; }
		public abstract int CollisionSlot { get; }

		bool collision = false;
		int framesToSend = 0;
		protected long nextAvailableAt;

		public virtual long LinkAvailableAt {
			get { return nextAvailableAt; }
		}

		protected void FrameToSendInc()
		{
			// A second concurrent sender within the collision window marks every frame currently
			// pending as collided.
			if (Interlocked.Increment(ref framesToSend) > 1)
				collision = true;
		}

		protected bool FrameToSendDec()
		{
			Debug.Assert(framesToSend > 0);
			bool ret = collision;
			// The flag stays set until the last overlapping frame leaves, so all of them see the
			// collision.
			if (Interlocked.Decrement(ref framesToSend) == 0)
				collision = false;

			return ret;
		}

		/// <summary>
		/// Initializes a new instance of an EthernetLink class
		/// </summary>
		public EthernetLink()
		{
		}

		/// <summary>
		/// Sends a packet on a link. This method may be blocking
		/// until the packets leaves the source adapter
		/// </summary>
		public override void SendPacket(IAdapter adapter, Packet p)
		{
			long current = Simulator.Timer.Now;
			if (!Enabled || LinkAvailableAt > current) {		// either disabled or busy
				// Busy on an enabled link asks for a retry; a disabled link reports no retry.
				adapter.PacketSendingFailed(p, Enabled);
				return;
			}

			FrameToSendInc();
			// Frames wait one collision slot so overlapping sends can be detected.
			ManagedThreadPool.QueueUserWorkItem(new WaitCallback(SendPacketWaitCollisionTime), new SendPacketState(adapter, p), CollisionSlot);
		}				

		private void SendPacketWaitCollisionTime(object stateObj)
		{
			long availableAt = Simulator.Timer.Now;
			bool failed = FrameToSendDec();

			SendPacketState	state = (SendPacketState) stateObj;

			if (failed){
				state.Adapter.PacketSendingFailed(state.Packet, true);
				return;
			}

			int size = state.Packet.GetBytesCount();
			// Transmission time in 100 ns ticks: a 1,514 byte frame at 1,310,720 bytes per second
			// takes 11,551 ticks.
			long time = (size * 10000000L) / Speed;
			nextAvailableAt = Simulator.Timer.GetTimeAfterDelay(time, availableAt);
			try {
				foreach (IAdapter adapter in adapters)
					ManagedThreadPool.QueueUserWorkItem(new WaitCallback(SendPacketCallback), new SendPacketState(adapter, state.Packet));
			}
			catch (InvalidOperationException) {
			}
		}
	}


	/// <summary>
	/// Class representing Ethernet 10base-2 (COAX) link
	/// </summary>
	public class Ethernet10Base2 : EthernetLink
	{
		public Ethernet10Base2()
		{
		}
		
		/// <summary>
		/// 1,310,720 bytes per second.
		/// </summary>
		public override long Speed { get {	return 1024*1024+256*1024; } }  // bytes per second
		public override int CollisionSlot { get { return 512; } }
									
	}

	/// <summary>
	/// Class representing Ethernet 100base-T link
	/// </summary>
	public class Ethernet100TX : EthernetLink
	{		
		public Ethernet100TX()
		{
		}
		/// <summary>
		/// 13,107,200 bytes per second.
		/// </summary>
		public override long Speed { get { return 10 * 1024 * 1024 + 256 * 1024 * 10; } } // bytes per second
		public override int CollisionSlot { get { return 512; } }
	}
}
