// Stand-in for the SharpPcap 1.x API (namespace Tamir.IPLib) that NetSim.Library's
// ExternalConnection and PacketIdentifier are written against. Only the members they call are
// here; each hands on to the NuGet package SharpPcap 6.3.1 (namespace SharpPcap), whose devices
// are wrapped one to one. Under Mono, SharpPcap.dll.config maps its native "wpcap" to libpcap.
using System;
using System.Collections.Generic;
using LiveDevice = global::SharpPcap.ILiveDevice;
using LibPcapLiveDevice = global::SharpPcap.LibPcap.LibPcapLiveDevice;

namespace Tamir.IPLib
{
	/// <summary>Entry point of the 1.x API: lists the capture devices.</summary>
	public class SharpPcap
	{
		/// <summary>Handler of a captured packet; packetBytes holds the whole frame.</summary>
		public delegate void PacketArrivalEvent(object sender, byte[] packetBytes);

		/// <summary>
		/// The machine's network interfaces (those the system names, so FriendlyName is set); the
		/// pcap pseudo-devices (any, nflog, nfqueue, dbus-...) are left out.
		/// </summary>
		public static PcapDeviceList GetAllDevices()
		{
			PcapDeviceList list = new PcapDeviceList();
			foreach (LiveDevice d in global::SharpPcap.CaptureDeviceList.New())
				if (d is LibPcapLiveDevice && ((LibPcapLiveDevice)d).Interface.FriendlyName != null)
					list.Add(new NetworkDevice(d));
			return list;
		}
	}

	public class PcapDeviceList : List<PcapDevice>
	{
	}

	/// <summary>A capture device: open, capture, send.</summary>
	public class PcapDevice
	{
		protected readonly LiveDevice device;

		internal PcapDevice(LiveDevice device)
		{
			this.device = device;
			device.OnPacketArrival += delegate(object sender, global::SharpPcap.PacketCapture e)
			{
				global::Tamir.IPLib.SharpPcap.PacketArrivalEvent handler = PcapOnPacketArrival;
				if (handler != null)
					handler(this, e.Data.ToArray());
			};
		}

		public string PcapName { get { return device.Name; } }
		public string PcapDescription { get { return device.Description; } }
		/// <summary>The pcap link type (DLT number), 1 for Ethernet.</summary>
		public int PcapDataLink { get { return (int)device.LinkType; } }

		public event global::Tamir.IPLib.SharpPcap.PacketArrivalEvent PcapOnPacketArrival;

		public void PcapOpen(bool promiscuousMode, int readTimeout)
		{
			device.Open(new global::SharpPcap.DeviceConfiguration
			{
				Mode = promiscuousMode ? global::SharpPcap.DeviceModes.Promiscuous : global::SharpPcap.DeviceModes.None,
				ReadTimeout = readTimeout
			});
		}

		public void PcapStartCapture() { device.StartCapture(); }
		public void PcapStopCapture() { device.StopCapture(); }
		public void PcapClose() { device.Close(); }
		public void PcapSendPacket(byte[] packet) { device.SendPacket(new ReadOnlySpan<byte>(packet), null); }
	}

	/// <summary>A device that is a network interface of the machine.</summary>
	public class NetworkDevice : PcapDevice
	{
		internal NetworkDevice(LiveDevice device) : base(device) {}

		/// <summary>The interface's name as the system gives it (never null).</summary>
		public string Description { get { return ((LibPcapLiveDevice)device).Interface.FriendlyName; } }
	}
}
