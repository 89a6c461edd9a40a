using System;
using System.Diagnostics;
using NetSim.Core;

namespace NetSim.Library.Modules
{
	/// <summary>
	/// Class holds fragments of an IPv4 packet so they can be complete packet eventually reconstructed.
	/// </summary>
	internal class IPv4Fragments
	{
		/// <summary>
		/// Is the datagram stored in this instance complete?
		/// </summary>
		public bool HasAllFragments{get{return hasAllFragments;}}

		/// <summary>
		/// Stays true once set; further Add calls then return true at once.
		/// </summary>
		private bool hasAllFragments = false;


		// nodes might arrive in a completly different order than the original
		private Fragment firstFragment;

		/// <summary>
		/// Total payload length. It is valid only after hasAllFragments becomes true.
		/// </summary>
		private int originalDataLength;


		// a class to hold a linked list of data fragments - contained within an IPv4 datagram
		private class Fragment
		{
			public ushort Offset, Length;
			public bool MoreFragments;
			public IPv4Packet FragmentPacket;			// the whole packet

			public Fragment Next;

			/// <summary>
			/// Constructor
			/// </summary>
			public Fragment(IPv4Packet packet)
			{
				// The wire offset is in 8-byte units, so it is converted to bytes: an offset of
				// 185 gives 1480.
				Offset = (ushort)(packet.FragmentOffset*8);
				// Payload length is the total length minus the header, whose length is counted in
				// 32-bit words.
				Length = (ushort)(packet.TotalLength - 4*packet.HeaderLen);
				MoreFragments = (packet.FlagsField & IPv4Packet.Flags.MoreFragments) != 0;
				FragmentPacket = packet;
			}
		}


		/// <summary>
		/// Constructor
		/// </summary>
		public IPv4Fragments()
		{}



		/// <summary>
		/// Adds a fragment. Returns true if added fragment is last fragment so now the IPv4 datagram is complete.
		/// </summary>
		public bool Add(IPv4Packet fragmentPacket)
		{
			Debug.Assert(fragmentPacket.FragmentOffset > 0 || (fragmentPacket.FlagsField & IPv4Packet.Flags.MoreFragments) != 0);

			// Late duplicates after completion report completion again.
			if(hasAllFragments) return true;

			
			Fragment newFragment = new Fragment(fragmentPacket);
			Fragment lastFragment = null;
			Fragment currFragment;
			bool containsAll = true;


			// Keeps the list sorted by offset, inserts the new fragment, and checks for gaps as it
			// walks.
			for(currFragment = firstFragment; currFragment != null; currFragment = currFragment.Next)
			{
				if(newFragment != null)
				{
					// A fragment at an already stored offset is dropped, even if its length is
					// different.
					if(currFragment.Offset == newFragment.Offset) return hasAllFragments;		// a duplicate fragment
					else if(currFragment.Offset > newFragment.Offset)
					{
						newFragment.Next = currFragment;
						if(lastFragment == null) firstFragment = newFragment;
						else lastFragment.Next = newFragment;
						currFragment = newFragment;
						newFragment = null;
					}
				}

				if(lastFragment == null)
				{	// first packet
					if(currFragment.Offset != 0) containsAll = false;
				}
				else if(lastFragment.Offset + lastFragment.Length < currFragment.Offset)
				{
					containsAll = false;
				}

				// A gap was found and the new fragment is placed, so the datagram cannot be
				// complete yet.
				if(!containsAll && newFragment == null) return false;

				lastFragment = currFragment;
			}
			if(newFragment != null)
			{
				if(lastFragment == null) firstFragment = newFragment;
				else lastFragment.Next = newFragment;

				if(lastFragment == null)
				{	// first packet
					if(newFragment.Offset != 0) containsAll = false;
				}
				else if(lastFragment.Offset + lastFragment.Length < newFragment.Offset)
				{
					containsAll = false;
				}
				lastFragment = newFragment;
			}


			// last packet: last in the list of fragments, not a appended (overlapping) packet!
			if(lastFragment.MoreFragments) containsAll = false;

			if(containsAll)
			{
				// Length comes from the final fragment: offset 2960 plus length 40 gives 3000.
				originalDataLength = lastFragment.Offset + lastFragment.Length;
				hasAllFragments = true;
			}
			return hasAllFragments;
		}



		/// <summary>
		/// Returns a combined packet - if all fragments are already arrived. Otherwise, returns null.
		/// </summary>
		public IPv4Packet GetCombinedPacket()
		{
			if(!hasAllFragments) return null;	// HasAllFragments == false
		
			ByteArrayList reconstructedData = new ByteArrayList(originalDataLength);

			for(Fragment f = firstFragment; f != null; f = f.Next)
				f.FragmentPacket.HigherLayerPacket.AppendBytes(reconstructedData);
			Debug.Assert(originalDataLength == reconstructedData.Count);


			IPv4Packet fragment = firstFragment.FragmentPacket;

			// The rebuilt header has no options (20 bytes), and its fields come from the offset-0
			// fragment.
			IPv4Packet packet = new IPv4Packet(	5, fragment.ServiceType, (ushort)(20 + originalDataLength), 
												fragment.Identification, IPv4Packet.Flags.None, 0, 
												fragment.TimeToLive, fragment.Protocol, 
												fragment.SourceIPv4, fragment.DestinationIPv4);
			// The joined bytes are parsed by the protocol number into a real transport packet.
			packet.HigherLayerPacket = Simulator.GetInstance().CreatePacket(Core.Packet.PacketGroup.TransportLayer, fragment.Protocol, reconstructedData.Bytes);
			return packet;
		}
	}
}
