using NetSim.Core;

namespace NetSim.Library.Modules
{
	/// <summary>
	/// Link module repeater class - common for many protocols.
	/// </summary>
	public class Repeater: Module
	{

		/// <summary>
		/// Processes the packet received from the link layer and passes it towards the network layer.
		/// </summary>
		/// <remarks>Removes the packet in pInfo from the list of packets to receive.</remarks>
		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			// Sends on every adapter except the one the frame came in on, so the frame is not
			// echoed back.
			pInfo.ExcludeAdapter = pInfo.UseAdapter;
			pInfo.UseAdapter = null;

			SendNewPacket(pInfo);

			pInfo = null;			// processed
		}
	}
}
