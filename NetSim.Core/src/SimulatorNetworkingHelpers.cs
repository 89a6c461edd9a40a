/*
 * Tracks the connection state for a TCP-style NetSimSocket and keeps sent packets until they are
 * acknowledged. Entering Established calls back into the socket, and setting ReceiveEnd wakes a
 * reader waiting on the socket's data event. Moving OutWindowStart prunes the PacketsCache.
 * GetOldPacket hands out overdue entries for resending and counts down their remaining tries.
 */
using System.Net.Sockets;
using System.Collections;

namespace NetSim.Core
{
	public class ConnectionInfo
	{
		public enum State
		{
			Closed,
			Listen,
			SynRecvd,
			SynSent,
			Established,
			CloseWait,
			LastAck,
			FinWait1,
			FinWait2,
			Closing,
			TimedWait
		}


		ConnectionInfo.State currentState = State.Closed;

		uint outWindowStart = 0;
		uint outNewDataSeqNum = 0;

		public ushort InWindowLen = ushort.MaxValue;
		public PacketReorder InOutOfOrderPackets = new PacketReorder();
		public bool SendEnd = false;
		bool receiveEnd = false;
		PacketsCache sentPackets = new PacketsCache();
		NetSimSocket socket;

		internal ConnectionInfo(NetSimSocket socket)
		{
			this.socket = socket;
		}


		public State CurrentState
		{
			get { return currentState; }
			set 
			{
				// Setting the same state again returns early, so ConnectCallback runs only on a
				// change into Established.
				if (currentState == value)
					return;
				currentState = value;
				switch (currentState)
				{
					case State.Established:
						socket.ConnectCallback();
						break;
				}
			}
		}


		public uint OutWindowStart
		{
			get { return outWindowStart; }
			set 
			{ 
				if (outWindowStart != value)
					SentPackets.RemoveToSeqNum(value); 
				outWindowStart = value;
			}
		}

		/// <summary>
		/// Reserves shift numbers and returns the value before the shift. For example, at 100 with
		/// a shift of 20 it returns 100 and leaves 120.
		/// </summary>
		public uint OutNewDataSeqNum(uint shift)
		{
			lock (this)
			{
				uint oldValue = outNewDataSeqNum;
				outNewDataSeqNum += shift;
				return oldValue;
			}
		}


		public void InWindowMove(uint how)
		{
			lock (this)
			{
				InWindowStart = PacketReorder.SeqNumIncrement(InWindowStart, how);
			}
		}
		public bool ReceiveEnd
		{
			get { return receiveEnd; }
			set 
			{ 
				receiveEnd = value;
				if (receiveEnd)
					socket.waitForData.Set();
			}
		}
		public PacketsCache SentPackets 
		{
			get { return sentPackets; }
		}

		public ushort OutWindowLen;
		public uint InWindowStart;
	}



	public class PacketsCache
	{
		class Entry
		{
			public Entry(long time, PacketInfo pInfo, uint seqNumAckNeeded, int resendCount)
			{
				this.Time = time;
				this.PacketInfo = pInfo;
				this.SeqNumAckNeeded = seqNumAckNeeded;
				this.ResendCount = resendCount;
			}
			public long Time;
			public PacketInfo PacketInfo;
			public uint SeqNumAckNeeded;
			public int ResendCount;
		}

		ArrayList packets = ArrayList.Synchronized(new ArrayList());

		public void Add(PacketInfo pInfo, uint seqNumAckNeeded, int resendCount)
		{
			// Packets added with no resend count are not cached, so they are never resent.
			if (resendCount > 0)
				packets.Add(new Entry(Simulator.Timer.Now, pInfo, seqNumAckNeeded, resendCount));
		}

		public void RemoveToSeqNum(uint seqNum)
		{
			Entry e;
			lock (packets.SyncRoot)
			{
				while (true)
				{
					if (packets.Count == 0)
						break;
					e = (Entry) packets[0];
					// Removal stops at the first entry whose needed acknowledgement is beyond
					// seqNum. Entries behind that one are not checked.
					if (PacketReorder.SeqNumCompare(e.SeqNumAckNeeded, seqNum) > 0)
						break;
					packets.RemoveAt(0);
				}
			}
		}
		

		public PacketInfo GetOldPacket (long ticksDelay, out bool lastTry)
		{
			lastTry = false;
			long now = Simulator.Timer.Now;
			lock (packets.SyncRoot)
			{
				foreach (Entry e in packets)
				{
					// The first entry whose time plus the delay is before now is returned. Its
					// time is reset, so it waits a full delay again.
					if (Simulator.Timer.GetTimeAfterDelay(ticksDelay, e.Time) < now)
					{
						e.Time = now;
						e.ResendCount--;
						// For example, an entry added with 3 tries sets lastTry and is dropped on
						// its third resend.
						if (e.ResendCount == 0)
						{
							lastTry = true;
							packets.Remove(e);
						}
						return e.PacketInfo;
					}
				}
			}
			return null;
		}

	}
}
