/*
 * Starts the NetSim console as a separate mono process on a two-node network written to a scratch
 * file. It connects to the console's remote-control object over the shm remoting channel and
 * checks that both a client and the console prompt can disable items, pause, resume and stop the
 * simulation. Session owns the process and channel for one test and hands them to a test body.
 * Received drains the log through the client and counts Beta's notices, and PauseAndResume uses it
 * to compare traffic before, during and after a pause.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;
using NetSim.Core;
using Xunit;

namespace NetSim.Tests
{
	/// <summary>Node application of the test network: Alpha sends a packet every 50 ms.</summary>
	public class Ticker : NodeApplication
	{
		/// <summary>
		/// Never returns: each pass hands the node a one-byte packet and sleeps 50 ms, so traffic
		/// keeps flowing for as long as the console runs.
		/// </summary>
		protected override int Run()
		{
			while (true)
			{
				Node.NewPacketToSend(0, new PacketInfo(DataPacket.CreatePacket(new byte[] { 1 }, 0)));
				Thread.Sleep(50);
			}
		}
	}

	/// <summary>Module of the test network: Beta logs every packet it receives.</summary>
	public class Counter : Module
	{
		public override void ReceivePacket(ref PacketInfo pInfo)
		{
			// The message must match the text Received compares against exactly, or every packet
			// goes uncounted.
			Simulator.GetInstance().Events.Notice("Counter received a packet");
		}
	}

	/// <summary>Job 5 and the pause/resume of job 4: a client over the shm channel, as the GUI's SimulatorControl.</summary>
	public class RemoteControlTests
	{
		/// <summary>
		/// Receives calls from the console process; deriving from MarshalByRefObject makes the
		/// console call back through a proxy instead of a copy of this object.
		/// </summary>
		public class Callback : MarshalByRefObject, RemoteControl.ICallback
		{
			public int NewEvents;
			public string Switched;
			public readonly ManualResetEvent SwitchedEvent = new ManualResetEvent(false);

			/// <summary>
			/// Callbacks arrive on remoting threads, so the counter is incremented atomically.
			/// </summary>
			public void NewEvent(RemoteControl.SimulatorEvent e) { Interlocked.Increment(ref NewEvents); }

			public void EnabledDisabled(BasicObjectKind objKind, string name, bool enabled)
			{
				// Switched is written before the event is set, so a thread released by
				// SwitchedEvent reads the new text, such as "Link Wire False".
				Switched = objKind + " " + name + " " + enabled;
				SwitchedEvent.Set();
			}

			/// <summary>
			/// A null lease keeps the callback alive for the whole session instead of letting it
			/// expire while the console still calls it.
			/// </summary>
			public override object InitializeLifetimeService() { return null; }
		}

		/// <summary>Starts the console on the test network and connects a client with its callback.</summary>
		private static void Session(string options, Action<Process, StringBuilder, RemoteControl, Callback> body)
		{
			string file = Path.Combine(Paths.Scratch("remotecontrol"), "net.xml");
			// The Extension element points the console at this test assembly so it can load Ticker
			// and Counter; both nodes attach to the one link Wire.
			File.WriteAllText(file, "<NetSim><Extension path=\"" + typeof(Ticker).Assembly.Location + "\"/><Network>" +
				"<Links><Link name=\"Wire\" class=\"NetSim.Core.SimpleLink\"/></Links><Nodes>" +
				"<Node name=\"Alpha\" class=\"NetSim.Core.Node\"><Adapter name=\"eth0\" class=\"NetSim.Core.SimpleAdapter\" link=\"Wire\"/>" +
				"<Application name=\"Ticker\" class=\"NetSim.Tests.Ticker\"/></Node>" +
				"<Node name=\"Beta\" class=\"NetSim.Core.Node\"><Adapter name=\"eth0\" class=\"NetSim.Core.SimpleAdapter\" link=\"Wire\"/>" +
				"<Module name=\"Counter\" class=\"NetSim.Tests.Counter\"/></Node></Nodes></Network></NetSim>");
			StringBuilder output = new StringBuilder();
			IChannel channel = null;
			using (Process p = ConsoleProgram.Start(options + " \"" + file + "\""))
			{
				try
				{
					// Output lines arrive on another thread, so they are appended under a lock on
					// the builder.
					p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
					p.BeginOutputReadLine();
					// Polls up to 100 times at 100 ms, about 10 s, for the startup line; the
					// assert below fails the test if it never appears.
					for (int i = 0; i < 100 && !output.ToString().Contains("Starting simulator... Done."); i++)
						Thread.Sleep(100);
					Assert.Contains("Starting simulator... Done.", output.ToString());

					ListDictionary props = new ListDictionary();
					props.Add("name", "RemoteControlTestClient");
					// The client's channel also needs a server formatter so that the console can
					// call back into Callback.
					BinaryServerFormatterSinkProvider prov = new BinaryServerFormatterSinkProvider();
					prov.TypeFilterLevel = TypeFilterLevel.Low;
					channel = new PHP.Core.ShmChannel(props, new BinaryClientFormatterSinkProvider(), prov);
					ChannelServices.RegisterChannel(channel, false);
					// This only creates the proxy; the first call that reaches the console is
					// RegisterCallback.
					RemoteControl rc = (RemoteControl)Activator.GetObject(typeof(RemoteControl), "shm://NetSimServer/" + Simulator.RemoteControlObjectName);
					Callback callback = new Callback();
					rc.RegisterCallback(callback);
					body(p, output, rc, callback);
				}
				finally
				{
					// Unregistering lets a later Session register a channel of the same name in
					// this process again, and the kill ends a console the body did not stop.
					if (channel != null)
						ChannelServices.UnregisterChannel(channel);
					if (!p.HasExited)
						p.Kill();
				}
			}
		}

		/// <summary>Reads the log through the client and counts the packets Beta received.</summary>
		private static int Received(RemoteControl rc, int waitMs)
		{
			// Waits first so the console has time to log, then reads entries until GetLogEntry
			// reports none left, counting only Counter's notice.
			Thread.Sleep(waitMs);
			int count = 0;
			Event e;
			while (rc.GetLogEntry(out e, true))
				if (e.Message == "Counter received a packet")
					count++;
			return count;
		}

		/// <summary>Pauses and resumes through the given calls: traffic stops, then goes on.</summary>
		private static void PauseAndResume(RemoteControl rc, Action pause, Action resume)
		{
			Assert.True(Received(rc, 500) > 0, "no traffic before the pause");
			pause();
			// Entries logged just before the pause took effect are drained and ignored here, so
			// the next 500 ms window must show no packets at all.
			Received(rc, 300);
			Assert.Equal(0, Received(rc, 500));
			resume();
			Assert.True(Received(rc, 500) > 0, "no traffic after the resume");
		}

		[Fact]
		public void RemoteClientControlsTheConsoleAndStopEndsIt()
		{
			Session("-rc:shm -pt:none", delegate(Process p, StringBuilder output, RemoteControl rc, Callback callback)
			{
				RemoteControl.SuspendInfo info;
				// Nodes and links are looked up by kind and name; node items also take the node's
				// name as the last argument.
				rc.GetSuspendInfo(out info, BasicObjectKind.Node, "Alpha");
				Assert.True(info.CanDisable && info.Enabled);
				rc.GetSuspendInfo(out info, NodeItemKind.Adapter, "eth0", "Alpha");
				Assert.True(info.CanDisable);
				rc.GetSuspendInfo(out info, NodeItemKind.Module, "Counter", "Beta");
				Assert.False(info.CanDisable);
				rc.GetSuspendInfo(out info, NodeItemKind.Application, "Ticker", "Alpha");
				Assert.False(info.CanReconfigure);
				rc.SetEnabled(BasicObjectKind.Link, "Wire", false);
				rc.GetSuspendInfo(out info, BasicObjectKind.Link, "Wire");
				Assert.False(info.Enabled);
				// Drains what was logged before the link went down; with Wire disabled, no packet
				// may reach Beta in the next 300 ms.
				Received(rc, 200);
				Assert.Equal(0, Received(rc, 300));
				// The link must be up again before PauseAndResume, which first expects traffic.
				rc.SetEnabled(BasicObjectKind.Link, "Wire", true);

				PauseAndResume(rc, rc.Pause, rc.Resume);
				Assert.True(callback.NewEvents > 0, "no NewEvent callback");

				RemoteControlException error = Assert.Throws<RemoteControlException>(() => rc.GetSuspendInfo(out info, BasicObjectKind.Link, "Nowhere"));
				Assert.Equal("No such item found.", error.Message);
				error = Assert.Throws<RemoteControlException>(() => rc.SetEnabled(NodeItemKind.Application, "Nothing", "Alpha", false));
				Assert.Equal("No such item at the node Alpha found.", error.Message);
				error = Assert.Throws<RemoteControlException>(() => rc.Reconfigure(NodeItemKind.Module, "Counter", "Beta"));
				Assert.Equal("Cannot reconfigure: Reconfiguring is not supported", error.Message);

				rc.Stop();
				Assert.True(p.WaitForExit(15000), "the console did not end on Stop");
				// The call without a timeout also waits for the redirected output to be read to
				// its end, so the text checked below is complete.
				p.WaitForExit();
				string text = output.ToString();
				Assert.Contains("Shutting down simulator... Done.", text);
				// The first full shutdown message must also be the last text starting with
				// "Shutting down simulator", so shutdown was reported exactly once.
				Assert.Equal(text.IndexOf("Shutting down simulator... Done."), text.LastIndexOf("Shutting down simulator"));
				Assert.DoesNotContain("Error occured", text);
			});
		}

		[Fact]
		public void PromptPausesResumesAndTellsTheClient()
		{
			Session("-rc:shm -pt:adv", delegate(Process p, StringBuilder output, RemoteControl rc, Callback callback)
			{
				// The command is typed at the console's prompt, and its effect must still reach
				// the remote client as an EnabledDisabled callback.
				p.StandardInput.WriteLine("disable link Wire");
				Assert.True(callback.SwitchedEvent.WaitOne(5000), "no EnabledDisabled callback");
				Assert.Equal("Link Wire False", callback.Switched);
				p.StandardInput.WriteLine("enable link Wire");

				PauseAndResume(rc, () => p.StandardInput.WriteLine("pause"), () => p.StandardInput.WriteLine("resume"));
				p.StandardInput.WriteLine("exit");
				Assert.True(p.WaitForExit(15000), "the console did not end on exit");
				// Waits for the remaining output lines before the output is checked.
				p.WaitForExit();
				Assert.DoesNotContain("Wrong command", output.ToString());
				Assert.Contains("Shutting down simulator... Done.", output.ToString());
			});

			// On the Ethernet sample the web server waits in Accept and RIP in ReceiveFrom through
			// the pause: exit must still end the console (Run throws when it does not end).
			Assert.Contains("Shutting down simulator... Done.", ConsoleProgram.Run(Path.Combine("samples", "ethernet", "ethernet.xml"), "pause\nresume\nexit\n", 15000));
		}
	}
}
