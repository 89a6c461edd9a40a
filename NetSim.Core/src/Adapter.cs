using System;
using System.Collections;
using System.Xml;
using NetSim.Core;

namespace NetSim.Core
{
	/// <summary>
	/// Summary description for Adapter.
	/// </summary>
	public abstract class Adapter : StructureObject, IAdapter
	{
		/// <summary>
		/// Set by ConnectToLink and SetNode. SendPacket and ReceivePacket use both without checking
		/// for null.
		/// </summary>
		protected Link link;
		protected Node node;

		/// <summary>
		/// Holds packets this adapter sent; the value 1 is only a marker. The link delivers to
		/// every attached adapter, the sender included, and these entries let the sender drop its
		/// own copy.
		/// </summary>
		protected Hashtable sentPackets;
		protected ArrayList protocolSettings;

		private bool enabled = true;

		public Adapter ()
		{
			// need synchronized access from two threads
			sentPackets = Hashtable.Synchronized (new Hashtable ());
			protocolSettings = new ArrayList ();
		}

		public void SetNode (Node node)
		{
			this.node = node;
		}

		public abstract int MTU
		{
			get;
		}

		public abstract NetworkAddress HardwareAddress
		{
			get;
		}

		public virtual Link Link
		{
			get { return this.link; }
			set { this.link = value; }
		}

		/// <summary>
		/// True if the adapter is enabled, false if disabled (does not send/receive packets)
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

		#region Configuration stuff

		public override void XmlConfigure (XmlDocument document)
		{
			// Only "Protocols" children are read; other elements are ignored.
			for (XmlNode node = document.DocumentElement.FirstChild; node != null; node = node.NextSibling)
			{
				if (node.Name == "Protocols")
				{
					XmlConfigureProtocols (node);
				}
			}
		}

		protected virtual void XmlConfigureProtocols (XmlNode protocolsNode)
		{
			XmlNode node = protocolsNode.FirstChild;
			while (node != null)
			{
				if (node.Name == "Settings")
				{
					XmlAttribute classAttr = node.Attributes ["class"];
					if (classAttr == null)
					{
						Simulator.GetInstance ().Events.Warning ("'class' attribute in protocol settings not found, settings ignored");
						// Advance before continue, or the loop would test the same node forever.
						node = node.NextSibling;
						continue;
					}
					// Any exception here reaches Configure, which wraps it as
					// InitializationException.
					ProtocolSettings settings = (ProtocolSettings) Simulator.GetInstance ().GetInstanceByName (classAttr.InnerText, typeof (ProtocolSettings));
					settings.Configure (node);
					AddProtocolSettings(settings);
				}
				node = node.NextSibling;
			}
		}

		public void AddProtocolSettings(ProtocolSettings settings)
		{
			this.protocolSettings.Add(settings);
		}

		#endregion

		#region Sending packets

		public virtual void SendPacket (PacketInfo pi)
		{
			// A disabled adapter drops the packet and records nothing.
			if (!Enabled)
			{
				// packet disappears if the adapter is disabled
				return;
			}

			Packet p = pi.RawPacket != null ? pi.RawPacket : pi.Packet; // use raw if available
			// Recorded before handing the packet to the link, because the link's worker threads
			// can deliver the echo before link.SendPacket returns.
			RememberSentPacket (p);
			link.SendPacket (this, p);			
		}

		protected void RememberSentPacket (Packet p)
		{
			// Hashtable.Add throws ArgumentException if the same packet is sent again before its
			// echo has come back.
			sentPackets.Add (p, 1);
		}

		public virtual void PacketSendingFailed(Packet p, bool retry)
		{
			// Clears the entry so it does not stay in sentPackets. retry is not used here.
			CheckPacketComingBack(p);
		}
		#endregion

		#region Receiving packets
		public virtual void ReceivePacket(Packet p)
		{
			if (p == null) return;

			// check for packets returned back by checksum errors etc.
			if (this.CheckPacketComingBack(p))
				return;

			if (!Enabled)
			{
				// packet disappears if the adapter is disabled
				return;
			}
			
			PacketInfo pInfo = new PacketInfo(p, this);
			pInfo.RawPacket = p;
			node.ReceivePacket (pInfo);
		}
		#endregion

		protected bool CheckPacketComingBack(Packet p)
		{
			object o = sentPackets[p];
			if (o != null)
			{
				sentPackets.Remove(p);
				return true;
			}
			else
			{
				return false;
			}
		}

		public void ConnectToLink(Link link)
		{
			this.link = link;
			link.RegisterAdapter(this);
		}

		public bool IsLocalAddress (NetworkAddress address)
		{
			foreach (ProtocolSettings pSet in protocolSettings)
			{
				if (pSet.Address.Equals (address))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Checks whether a packet addressed to 'address' should be received.
		/// On success, the expression evaluates to true and localAddress
		/// contains the local address that the packet is addressed to.
		/// If it can be received on multiple addresses, <b>some</b> of them is reported.
		/// Broadcast/multicast receiving is taken into account.
		/// </summary>
		public bool ShouldReceive(NetworkAddress address, out NetworkAddress localAddress)
		{
			localAddress = null;
			// The first settings that match win, in configuration order. Each call may overwrite
			// localAddress.
			foreach (ProtocolSettings pSet in protocolSettings)
			{
				if (pSet.ShouldReceive(address, out localAddress))
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Determines whether the address can be reached using this adapter.
		/// If it can, sets thisMachineAddress to the address, which can reach
		/// the given addrss.
		/// </summary>
		public bool CanReach(NetworkAddress address, out NetworkAddress thisMachineAddress)
		{
			// Reports the Address of the first settings, in configuration order, that can reach
			// the target.
			foreach (ProtocolSettings pSet in protocolSettings)
			{
				if (pSet.CanSendPacketTo(address))
				{
					thisMachineAddress = pSet.Address;
					return true;
				}				
			}
			
			thisMachineAddress = null;
			return false;
		}
	}
}
