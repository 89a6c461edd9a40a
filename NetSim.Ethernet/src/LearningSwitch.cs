/*
 * Records the adapter each source MAC arrived on, then forwards the frame to the adapter learned
 * for its destination, excluding the adapter it arrived on.
 */
using System.Collections;

using NetSim.Core;

namespace NetSim.Ethernet
{
	public class LearningSwitch : NetSim.Core.Module
	{
		Hashtable addrToAdapters;
		public LearningSwitch()
		{
			addrToAdapters = Hashtable.Synchronized(new Hashtable());
		}

		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			EthFrame frame = pInfo.RawPacket as EthFrame;
			if (frame == null)
				return;

			addrToAdapters[frame.Source] = pInfo.UseAdapter;
			IAdapter destinationAdapter = (IAdapter) addrToAdapters[frame.Destination];
			// An unknown destination gives null, which still differs from the arrival adapter, so
			// it is forwarded.
			if (destinationAdapter != pInfo.UseAdapter) {
				pInfo.ExcludeAdapter = pInfo.UseAdapter;
				pInfo.UseAdapter = destinationAdapter;
				Node.NewPacketToSend(ID, pInfo);
			}

			pInfo = null;
		}

	}
}
