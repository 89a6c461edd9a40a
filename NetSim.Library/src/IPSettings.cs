using System;
using NetSim.Core;
using System.Xml;

namespace NetSim.Library
{
	public class IPSettings : ProtocolSettings
	{
		// MEMBERS
		private IPAddress ipAddress;
		private IPAddress mask;

		// IConfigurable Members
		public override void Configure(XmlNode settingsNode)
		{
			// Unrecognised child elements are ignored; a repeated element overwrites the earlier
			// value, so the last one wins.
			for (XmlNode node = settingsNode.FirstChild; node != null; node = node.NextSibling)
				if (node.Name == "IPAddress")
					ipAddress = IPAddress.Parse(node.InnerText);
				else if (node.Name == "NetworkMask")
					mask = IPAddress.Parse(node.InnerText);
		}

		public override bool CanSendPacketTo(NetworkAddress address)
		{
			IPAddress destination = address as IPAddress;
			if (destination == null)
				return false; // the address is not an ipaddress and so it could not be on our subnet

			// A destination is reachable only when it lies in the same network as the local
			// address under the configured mask.
			return IPAddress.IsInNetwork(destination, ipAddress, mask);
		}

		public override bool ShouldReceive(NetworkAddress address, out NetworkAddress localAddress)
		{
			localAddress = null;
			IPAddress destination = address as IPAddress;
			if (destination == null)
				return false; // the address is not an ipaddress and therefore could not be addressed to us

			// an address is a broadcast if all the bits in the address are 1
			// so we compare against the address or if the sender is sending a broadcast
			if (destination.Equals(this.ipAddress) || destination.Equals(IPv4Address.Broadcast))
			{
				// The reported local address is always this node's own address, even when the
				// packet was a broadcast.
				localAddress = this.Address;
				return true;
			}
			return false;
		}
		/// <summary>
		/// This is our local IP address.
		/// </summary>
		public override NetworkAddress Address
		{
			get { return this.ipAddress; }
		}
	}
}
