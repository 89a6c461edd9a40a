using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace NetSim.Tests
{
	/// <summary>A fact that runs only where this machine can make a veth pair and a network namespace.</summary>
	public class VethFactAttribute : FactAttribute
	{
		public VethFactAttribute()
		{
			bool veth = ExternalConnectionTests.Run("ip", "link add nsxprobe0 type veth peer name nsxprobe1") == 0;
			bool netns = ExternalConnectionTests.Run("ip", "netns add nsxprobe") == 0;
			ExternalConnectionTests.Run("ip", "link del nsxprobe0");
			ExternalConnectionTests.Run("ip", "netns del nsxprobe");
			if (!veth || !netns || ExternalConnectionTests.Run("ping", "-V") != 0)
				Skip = "This machine cannot make a veth pair and a network namespace (needs root, iproute2's ip and ping)";
		}
	}

	/// <summary>Job 13: the sample samples/external bridged to a veth pair whose other end is in a namespace.</summary>
	public class ExternalConnectionTests
	{
		/// <summary>Runs a program, waits for it and returns its exit code (-1 if it cannot be started).</summary>
		public static int Run(string program, string arguments, StringBuilder output = null)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			try
			{
				using (Process p = Process.Start(info))
				{
					string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
					p.WaitForExit();
					if (output != null)
						output.Append(text);
					return p.ExitCode;
				}
			}
			catch (System.ComponentModel.Win32Exception)
			{
				return -1;
			}
		}

		private static string Setting(XmlDocument document, string name)
		{
			return document.GetElementsByTagName(name)[0].InnerText;
		}

		/// <summary>
		/// A ping from the namespace is answered by the simulated host (the reply is a frame the bridge
		/// puts on the veth), after an IPv6 frame from the namespace went through the bridge without an
		/// event; the console then exits.
		/// </summary>
		[VethFact]
		public void PingFromNamespaceIsAnsweredThroughTheBridge()
		{
			// The sample, its extension paths pointed at run/ and its device at the test's own veth end.
			string dir = Paths.Scratch("external");
			foreach (string f in Directory.GetFiles(Paths.Sample("external")))
				File.WriteAllText(Path.Combine(dir, Path.GetFileName(f)), File.ReadAllText(f).Replace("../../run/", Paths.Run + "/"));
			XmlDocument connection = new XmlDocument();
			connection.Load(Path.Combine(dir, "external-connection.xml"));
			connection.GetElementsByTagName("Device")[0].InnerText = "nsxtest0";
			connection.Save(Path.Combine(dir, "external-connection.xml"));

			// The namespace end takes the first address of the simulated host's network.
			XmlDocument host = new XmlDocument();
			host.Load(Path.Combine(dir, "host-eth0.xml"));
			byte[] address = System.Net.IPAddress.Parse(Setting(host, "IPAddress")).GetAddressBytes();
			byte[] mask = System.Net.IPAddress.Parse(Setting(host, "NetworkMask")).GetAddressBytes();
			byte[] peer = new byte[4];
			int prefix = 0;
			for (int i = 0; i < 4; i++)
			{
				peer[i] = (byte)(address[i] & mask[i]);
				for (int b = mask[i]; b != 0; b >>= 1)
					prefix += b & 1;
			}
			peer[3] += (byte)(peer[3] + 1 == address[3] ? 2 : 1);

			StringBuilder ping = new StringBuilder();
			StringBuilder output = new StringBuilder();
			try
			{
				Assert.Equal(0, Run("ip", "link add nsxtest0 type veth peer name nsxtest1"));
				Assert.Equal(0, Run("ip", "netns add nsxtest"));
				Assert.Equal(0, Run("ip", "link set nsxtest1 netns nsxtest"));
				Assert.Equal(0, Run("ip", "link set nsxtest0 up"));
				Assert.Equal(0, Run("ip", "-n nsxtest addr add " + new System.Net.IPAddress(peer) + "/" + prefix + " dev nsxtest1"));

				using (Process p = ConsoleProgram.Start("-pt:adv \"" + Path.Combine(dir, "external.xml") + "\""))
				{
					p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
					p.BeginOutputReadLine();
					for (int i = 0; i < 150 && !output.ToString().Contains("Starting simulator... Done."); i++)
						Thread.Sleep(100);
					Assert.Contains("Starting simulator... Done.", output.ToString());

					// Brought up now, the namespace end sends IPv6 frames through the bridge first: the
					// neighbour solicitation of its address check, then an echo request to all nodes.
					Assert.Equal(0, Run("ip", "-n nsxtest link set nsxtest1 up"));
					StringBuilder tentative = new StringBuilder("?");
					for (int i = 0; i < 50 && tentative.Length > 0; i++, Thread.Sleep(100))
						Run("ip", "-n nsxtest -6 addr show dev nsxtest1 tentative", tentative.Clear());
					Run("ip", "netns exec nsxtest ping -6 -c 1 -W 1 ff02::1%nsxtest1", ping);
					// ping succeeds when an echo is answered (until the ManagedThreadPool timer fix of
					// issue 3 lands, a frame on the simulated link may stall).
					int code = Run("ip", "netns exec nsxtest ping -c 3 -i 0.5 -W 5 " + Setting(host, "IPAddress"), ping);

					p.StandardInput.WriteLine("list events");
					p.StandardInput.WriteLine("exit");
					bool exited = p.WaitForExit(30000);
					if (!exited)
						p.Kill();
					p.WaitForExit();
					Assert.True(code == 0, ping.ToString());
					Assert.True(exited, output.ToString());
					Assert.Contains("No events in the event log.", output.ToString());
				}
			}
			finally
			{
				Run("ip", "netns del nsxtest");
				Run("ip", "link del nsxtest0");
			}
		}
	}
}
