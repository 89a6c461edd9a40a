using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NetSim.Core;
using NetSim.Gui;
using Xunit;

namespace NetSim.Tests
{
	/// <summary>
	/// Jobs 18 and 19: the GUI runs the simulator and its Help menu works. The main form is started
	/// as in GuiTests and its own menu handlers are called; the test pumps the window's messages
	/// while it waits, as the program's message loop does.
	/// </summary>
	public class GuiRunTests : MainFormTests
	{
		public override void Dispose()
		{
			if (SimulatorControl.Instance.Running)
				SimulatorControl.Instance.Stop();
			base.Dispose();
		}

		private object Call(string method)
		{
			return typeof(MainForm).GetMethod(method, Any).Invoke(main, new object[] {null, EventArgs.Empty});
		}

		private T Field<T>(string name)
		{
			return (T)typeof(MainForm).GetField(name, Any).GetValue(main);
		}

		/// <summary>Handles the window's messages until the condition holds (false after 20 s).</summary>
		private static bool Until(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > 20000) return false;
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		[Fact]
		public void SimulateRunsTheConsoleOnTheProjectAndFollowsIt()
		{
			// Alpha's adapter settings lack their class: the simulator logs a warning while it starts
			string dir = Path.Combine(Paths.Run, "Projects", "test-Run");
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "test-Run.xml");
			File.WriteAllText(Path.Combine(dir, "adapter.xml"), "<SimpleAdapter><Protocols><Settings/></Protocols></SimpleAdapter>");
			File.WriteAllText(file, "<NetSim><Network><Links><Link name=\"Wire\" class=\"NetSim.Core.SimpleLink\"/></Links><Nodes>" +
				"<Node name=\"Alpha\" class=\"NetSim.Core.Node\"><Adapter name=\"eth0\" class=\"NetSim.Core.SimpleAdapter\" config=\"adapter.xml\" link=\"Wire\"/></Node>" +
				"<Node name=\"Beta\" class=\"NetSim.Core.Node\"><Adapter name=\"eth0\" class=\"NetSim.Core.SimpleAdapter\" link=\"Wire\"/></Node>" +
				"</Nodes></Network></NetSim>");
			Assert.True(StartMainForm());
			main.Show();
			typeof(MainForm).GetMethod("OpenProject", Any).Invoke(main, new object[] {file});
			TextBox output = Field<TextBox>("outputTextBox");
			TextBox command = Field<TextBox>("commandTextBox");
			ListView errors = Field<ListView>("errorsListView");
			// the command window in view, so that the console's output scrolls it
			Field<TabControl>("bottomTabControl").SelectedTab = Field<TabPage>("commandTabPage");

			Call("simulationStartMenuItem_Click");
			Assert.True(Until(() => output.Text.Contains("Connected to the simulator.")), output.Text);
			Assert.Contains("Starting simulator... Done.", command.Text);
			Assert.False(Field<MenuItem>("simulationStartMenuItem").Enabled);
			// Mono disables and enables the window around a modal dialog: Start stays off
			Assert.NotNull(Dialog("helpAboutMenuItem_Click"));
			Assert.True(Until(() => Field<ToolBar>("mainToolBar").Enabled && Field<ToolBarButton>("stopToolBarButton").Enabled), "toolbar");
			Assert.False(Field<ToolBarButton>("startToolBarButton").Enabled);
			// the warning logged before the GUI connected reaches the errors list with its message
			Assert.True(Until(() => errors.Items.Count > 0), "no log entry");
			Assert.Equal("Warning", errors.Items[0].SubItems[0].Text);
			Assert.Equal("'class' attribute in protocol settings not found, settings ignored", errors.Items[0].SubItems[1].Text);

			// a command typed into the command window; Return is pressed with the caret before the
			// new line the text box adds
			Action<string> type = delegate(string line)
			{
				Assert.True(Until(() => command.Text.EndsWith("netsim> ")), command.Text);
				command.AppendText(line + Environment.NewLine);
				command.SelectionStart = command.Text.Length - Environment.NewLine.Length;
				typeof(MainForm).GetMethod("commandTextBox_KeyPress", Any).Invoke(main, new object[] {command, new KeyPressEventArgs('\r')});
			};
			type("list nodes");
			Assert.True(Until(() => command.Text.Contains("Alpha [enabled]")), command.Text);

			// disabling from the node's menu turns its label red, enabling turns it back
			DisplayElement alpha = null;
			foreach (DisplayElement node in Field<ProjectData>("projectData").GetObjectList(BasicObjectKind.Node))
				if (node.Name == "Alpha") alpha = node;
			Label label = (Label)typeof(DisplayElement).GetField("Label", Any).GetValue(alpha);
			DisplayElement.LastSelected = alpha;
			Call("enableDisableMenuItem_Click");
			Assert.True(Until(() => !alpha.Enabled && label.BackColor == Color.Red), "label not red");
			Call("enableDisableMenuItem_Click");
			Assert.True(Until(() => alpha.Enabled && label.BackColor != Color.Red), "label still red");

			// Pause pauses the simulator at its prompt, a second press resumes it
			Func<TextBox, string, int> count = (box, what) => box.Text.Split(new string[] {what}, StringSplitOptions.None).Length - 1;
			Assert.True(Until(() => command.Text.EndsWith("netsim> ")), command.Text);
			int prompts = count(command, "netsim> ");
			Call("simulationPauseMenuItem_Click");
			Assert.True(Field<MenuItem>("simulationPauseMenuItem").Checked);
			Assert.True(Field<ToolBarButton>("pauseToolBarButton").Pushed);
			Call("simulationPauseMenuItem_Click");
			Assert.False(Field<ToolBarButton>("pauseToolBarButton").Pushed);
			Assert.True(Until(() => count(command, "netsim> ") == prompts + 2), command.Text);
			Assert.Contains("pause\n", command.Text);
			Assert.Contains("resume\n", command.Text);
			Assert.DoesNotContain("Wrong command", command.Text);

			// Stop, while paused, ends the console with exit; the controls return to stopped, not paused
			Call("simulationPauseMenuItem_Click");
			Call("simulationStopMenuItem_Click");
			Assert.True(Until(() => !SimulatorControl.Instance.Running && output.Text.Contains("Simulator stopped.")), output.Text);
			Assert.DoesNotContain("kill signal", output.Text);
			Assert.True(Until(() => command.Text.Contains("Shutting down simulator... Done.")), command.Text);
			Assert.True(Field<MenuItem>("simulationStartMenuItem").Enabled);
			Assert.False(Field<MenuItem>("simulationStopMenuItem").Enabled);
			Assert.False(Field<MenuItem>("simulationPauseMenuItem").Checked);
			Assert.False(Field<ToolBarButton>("pauseToolBarButton").Pushed);
			Assert.True(command.ReadOnly);

			// a run ended by exit typed in the command window; the run after it gets the callbacks
			// and the log again
			Call("simulationStartMenuItem_Click");
			Assert.True(Until(() => count(output, "Connected to the simulator.") == 2), output.Text);
			type("exit");
			Assert.True(Until(() => !SimulatorControl.Instance.Running && count(output, "Simulator stopped.") == 2), output.Text);
			Call("simulationStartMenuItem_Click");
			Assert.True(Until(() => count(output, "Connected to the simulator.") == 3), output.Text);
			Assert.True(Until(() => errors.Items.Count > 0), "no log entry in the new run");
			DisplayElement.LastSelected = alpha;
			Call("enableDisableMenuItem_Click");
			Assert.True(Until(() => !alpha.Enabled && label.BackColor == Color.Red), "label not red in the new run");
			Call("simulationStopMenuItem_Click");
			Assert.True(Until(() => !SimulatorControl.Instance.Running && count(output, "Simulator stopped.") == 3), output.Text);

			// the log threads of all three runs have ended, so that Exit ends the program (Mono
			// gives a thread's name to its system thread)
			Assert.True(Until(() => Array.FindAll(Directory.GetDirectories("/proc/self/task"), task => File.ReadAllText(Path.Combine(task, "comm")).Trim() == "CheckingSimLog").Length == 0), "a log thread is left");
		}

		/// <summary>Calls a Help handler and returns what the modal dialog it opens says (see ModalDialog).</summary>
		private string Dialog(string handler)
		{
			return ModalDialog(delegate { Call(handler); });
		}

		private static readonly string HelpFolder = Path.Combine(Paths.Root, "tests", "results", "gui-help");

		/// <summary>Sets the License key the way an installer does (in a new domain, which reads MONO_REGISTRY_PATH anew).</summary>
		private static void InstallLicenseKey()
		{
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\NetSim\NetSim").SetValue("InstallDir", HelpFolder + Path.DirectorySeparatorChar);
		}

		[Fact]
		public void HelpChecksForUpdatesAndShowsAboutAndLicense()
		{
			// Mono keeps HKLM in files under MONO_REGISTRY_PATH: the test's own, empty one
			Paths.Scratch("gui-help");
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(HelpFolder, "registry"));
			Assert.True(StartMainForm());

			// the update server stand-in, reached through http_proxy as the README starts the GUI
			string version = Path.Combine(HelpFolder, "version.txt");
			File.WriteAllText(version, "NetSim 1.0.0.2");
			string proxy = Environment.GetEnvironmentVariable("http_proxy");
			IWebProxy savedProxy = WebRequest.DefaultWebProxy;
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Paths.Run, "UpdateServer.exe") + "\" 0 \"" + HelpFolder + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			try
			{
				using (Process server = Process.Start(info))
				{
					try
					{
						string address = server.StandardOutput.ReadLine();
						Environment.SetEnvironmentVariable("http_proxy", address.Substring(address.IndexOf("http://")));
						WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
						Assert.Equal("New version: A new version of NetSim is available. Your version: 1.0.0.1 New version: 1.0.0.2", Dialog("helpCheckForUpdatesMenuItem_Click"));
						File.WriteAllText(version, "NetSim 1.0.0.0");
						Assert.Equal("No new version: No new version available.", Dialog("helpCheckForUpdatesMenuItem_Click"));
					}
					finally
					{
						server.Kill();
						server.WaitForExit();
					}
				}
				// the third check does not wait for a connection the earlier ones kept
				string error = Dialog("helpCheckForUpdatesMenuItem_Click");
				Assert.StartsWith("Error: Error while accessing http://updates.example/netsim/version.txt: ", error);
				Assert.Contains("Connection refused", error);
			}
			finally
			{
				Environment.SetEnvironmentVariable("http_proxy", proxy);
				WebRequest.DefaultWebProxy = savedProxy;
			}

			Assert.Equal("About NetSim: NetSim - Network Simulator Version 1.0.0.1", Dialog("helpAboutMenuItem_Click"));

			// License without the key, then with it: InstallDir + License.txt opened in the external editor
			Assert.Equal("Error: Unable to locate license file or external editor.", Dialog("helpLicenseMenuItem_Click"));
			File.WriteAllText(Path.Combine(HelpFolder, "License.txt"), "NetSim license");
			string editor = Path.Combine(HelpFolder, "editor.sh");
			File.WriteAllText(editor, "#!/bin/sh\ncp \"$1\" \"$0.opened\"\n");
			Process.Start("chmod", "+x \"" + editor + "\"").WaitForExit();
			typeof(GeneralData).GetField("externalEditor", Any).SetValue(Field<GeneralData>("generalData"), editor);
			Isolated.Run(InstallLicenseKey);
			Assert.Null(Dialog("helpLicenseMenuItem_Click"));
			Assert.True(Until(() => File.Exists(editor + ".opened")), "the editor was not started");
			Assert.True(Until(() => File.ReadAllText(editor + ".opened") == "NetSim license"), "the editor did not get License.txt");
		}
	}
}
