using System;
using System.Xml;
using System.Text;

using NetSim.Core;

using Tamir.IPLib;	


namespace NetSim.Library.Modules
{
	/// <summary>
	/// External connection module implmentation
	/// <summary>
	public class ExternalConnection : Module
	{
		private PcapDevice device;
		/// <summary>
		/// Records frames this module injected, so their capture echo can be recognized and
		/// dropped.
		/// </summary>
		private PacketIdentifier sentPackets;


		/// <summary>
		/// Constructor
		/// </summary>
		public ExternalConnection()
		{
			sentPackets = new PacketIdentifier(0);

			// Capture starts and stops with the simulation instead of at configuration time.
			Simulator.GetInstance().StartEvent += new Simulator.StartEventDelegate(SimulatorStartEventHandler);
			Simulator.GetInstance().StopEvent += new Simulator.StopEventDelegate(SimulatorStopEventHandler);
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~ExternalConnection()
		{
			Simulator.GetInstance().StartEvent -= new Simulator.StartEventDelegate(SimulatorStartEventHandler);
			Simulator.GetInstance().StopEvent -= new Simulator.StopEventDelegate(SimulatorStopEventHandler);
		}

		/// <summary>
		/// Reads the configuration information from given XML document section
		/// <summary>
		/// <param name="document">
		/// The configuration XML document.
		/// </param>
		public override void XmlConfigure(System.Xml.XmlDocument document)
		{
			XmlNodeList deviceElementCollection = document.DocumentElement.GetElementsByTagName("Device");
			// An empty name is rejected because an empty substring matches every device.
			if (deviceElementCollection.Count == 0 || deviceElementCollection[0].InnerText == String.Empty) throw new InitializationException("Device not specified");
			XmlNode deviceElement = deviceElementCollection[0];

			PcapDeviceList devices = SharpPcap.GetAllDevices();

			StringBuilder availableDevices = new StringBuilder();

			PcapDevice selectedDevice = null;

			foreach (PcapDevice d in devices)
			{
				NetworkDevice networkDevice = d as NetworkDevice;

				if (availableDevices.Length > 0)
					availableDevices.Append("; ");
				availableDevices.Append(d.PcapName);
				availableDevices.Append(", ");
				availableDevices.Append(d.PcapDescription);
				availableDevices.Append(", ");
				if (d is NetworkDevice)
					availableDevices.Append(((NetworkDevice)d).Description);

				// A case-sensitive substring match on the pcap name, the pcap description or the
				// network description. It must select exactly one device, otherwise configuration
				// fails and both matches are listed.
				if ((d.PcapDescription != null && d.PcapDescription.IndexOf(deviceElement.InnerText) >= 0) ||
					(d.PcapName != null && d.PcapName.IndexOf(deviceElement.InnerText) >= 0) ||
					(networkDevice != null && networkDevice.Description.IndexOf(deviceElement.InnerText) >= 0))
				{
					if (selectedDevice == null)
						selectedDevice = d;
					else
						throw new InitializationException(String.Format("Two network device names match the string '{0}': '{1}' and '{2}'", deviceElement.InnerText, 
							selectedDevice.PcapName + ", " + selectedDevice.PcapDescription + ((selectedDevice is NetworkDevice)? ", " + ((NetworkDevice)selectedDevice).Description : ""),
							d.PcapName + ", " + d.PcapDescription + ((d is NetworkDevice)? ", " + ((NetworkDevice)d).Description : "")));
				}
			}

			if (selectedDevice == null)
			{
				// An empty list means no device could be enumerated at all.
				if (availableDevices.Length == 0)
					throw new InitializationException("No network device for capturing packets found. Do you have sufficient rights to capture packets?");

				throw new InitializationException(String.Format("No device matching string '{0}' found. Available devices are: '{1}'", deviceElement.InnerText, availableDevices.ToString()));
			}

			device = selectedDevice;
			// The handler is attached before the device is opened.
			device.PcapOnPacketArrival += new SharpPcap.PacketArrivalEvent(PcapOnPacketArrival);
			device.PcapOpen(true, 1);
		}

		private void SimulatorStartEventHandler()
		{
			// The device is null when XmlConfigure did not run.
			if (device != null)
				device.PcapStartCapture();
		}

		private void SimulatorStopEventHandler()
		{
			if (device != null)
			{
				device.PcapStopCapture();
				device.PcapClose();
			}
		}

		/// <summary>
		/// Handles incomming packets
		/// </summary>
		/// <param name="pInfo">
		/// The packet information
		/// </param>
		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			// copy the actually transmitted bits to some byte buffer and send them to the physical interface
			ByteArrayList raw = new ByteArrayList(pInfo.RawPacket.GetBytesCount());
			pInfo.RawPacket.AppendBytes(raw);
			// The frame is recorded before it is sent, so an echo captured right after sending is
			// already known.
			sentPackets.Insert(raw.Bytes);
			device.PcapSendPacket(raw.Bytes);
		}

		/// <summary>
		/// Packet arrival handler
		/// </summary>
		/// <param name="sender">
		/// The object sender (PcapDevice in this case).
		/// </param>
		/// <param name="packetBytes">
		/// The bytes that payload data of the packet are composed from
		/// </param>
		protected void PcapOnPacketArrival(object sender, byte[] packetBytes)
		{

			// Each recorded frame suppresses one identical capture.
			if (sentPackets.CheckAndRemove(packetBytes))
				return;	// this packet was just sent from this emulator - not interested

			// Frames are parsed using the device's link type. Unparsable frames come back null and
			// are dropped.
			Packet packet = Simulator.GetInstance().CreatePacket(Packet.PacketGroup.LinkLayer, device.PcapDataLink, packetBytes);
			if (packet != null)
			{
				PacketInfo pInfo = new PacketInfo(packet);
				pInfo.RawPacket = packet;
				SendNewPacket(pInfo);
			}

		}
	}
}
