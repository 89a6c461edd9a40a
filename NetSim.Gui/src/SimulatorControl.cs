/*
 * Launches the external simulator process and drives it from the GUI through one lazily created
 * instance. Start redirects the simulator's streams and starts threads that wait for exit and pump
 * stdout and stderr into the command box. It also queues a pool task that connects over a
 * shared-memory remoting channel and registers a callback. Commands go to the simulator as text
 * lines on stdin. The callback's NewEvent sets WaitForNewLogEntry, which wakes CheckSimulatorLog
 * to drain entries into MainForm. These threads share simulatorProcess, remoteControl and
 * shuttingDown.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;

using NetSim.Core;




namespace NetSim.Gui
{
	/// <summary>
	/// Handles control of the simulator - both starting and stopping it and interacting via callbacks.
	/// </summary>
	public class SimulatorControl
	{
		/// <summary>
		/// With these values the connect loop sleeps 2500 ms before the first try and 5000 ms
		/// before each later one, so five tries wait about 22.5 s in total.
		/// </summary>
		const int tryToConnectCount = 5;
		const int tryToConnectDelay = 5000; // millisecs
		private const int readBufferLen = 4069;

		// singleton instance
		static SimulatorControl instance;

		public static SimulatorControl Instance
		{
			get
			{
				if (instance == null)
					instance = new SimulatorControl();
				return instance;
			}
		}

		/// <summary>
		/// Null when no simulator runs; Running reads it and WaitForShutdown clears it after exit.
		/// </summary>
		private Process simulatorProcess = null;
		RemoteControl remoteControl = null;
		System.Runtime.Remoting.Channels.IChannel remoteControlChannel = null;
		/// <summary>
		/// Set by Stop and reset by Start; the connect loop and the log thread check it to stop
		/// early.
		/// </summary>
		private bool shuttingDown;

		// remote callback object
		Callback callbackObject = new Callback();

		// callback object:
		public class Callback : MarshalByRefObject, RemoteControl.ICallback
		{
			[OneWay]
			public void NewEvent(RemoteControl.SimulatorEvent ev)
			{
				// Only NewLogEntry is handled, by waking CheckSimulatorLog; other events are
				// ignored.
				if (ev == RemoteControl.SimulatorEvent.NewLogEntry)
					Instance.WaitForNewLogEntry.Set();
			}

			[OneWay]
			public void EnabledDisabled(BasicObjectKind objKind, string name, bool enabled)
			{
				// Copies the simulator's enable state onto every GUI element of that kind with the
				// given name, writing Enabled only when it differs.
				foreach (DisplayElement objElem in MainForm.Instance.projectData.GetObjectList(objKind))
					if (objElem.Name == name)
						if (objElem.Enabled != enabled)
							objElem.Enabled = enabled;
			}

			// this is to ensure the object will live forever (static proxy is used)
			public override object InitializeLifetimeService()
			{
				return null;
			}
		}

		// singleton - use instance
		private SimulatorControl()
		{
		}

		public bool Running { get { return simulatorProcess != null; } }

		/// <summary>
		/// Writes raw text to stdin with no newline or echo, unlike SendToSimulator; it does
		/// nothing when no simulator runs.
		/// </summary>
		public void Write(string str)
		{
			if (simulatorProcess != null)
				simulatorProcess.StandardInput.Write(str);
		}

		/// <summary>
		/// The config path is quoted so that spaces in it stay in one argument, and the simulator
		/// runs in the config file's directory.
		/// </summary>
		public void Start(string simulatorPath, string configFile)
		{
			// prepare process info
			ProcessStartInfo psi = new ProcessStartInfo(simulatorPath, String.Format("-pt:adv -rs:shm -rc:shm \"{0}\"", configFile));			
			psi.WorkingDirectory = Path.GetDirectoryName(configFile);
			// UseShellExecute must be false for the stream redirections below to work.
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardError = true;
			psi.ErrorDialog = false;
			psi.CreateNoWindow = true;

			simulatorProcess = new Process();
			simulatorProcess.StartInfo = psi;

			// Cleared before launch so that an earlier Stop does not make the new connect and log
			// threads quit at once.
			shuttingDown = false;
			simulatorProcess.Start();

			MainForm.Instance.SetFocusSimulatorControls(true, true);

			// waits for process to quit
			Thread checkingThread = new Thread(new ThreadStart(this.WaitForShutdown));
			checkingThread.Name = "WaitingForSimShutdown";
			checkingThread.Start();

			Thread readingOutThread = new Thread(new ThreadStart(this.ReadSimulatorStdOutput));
			readingOutThread.Name = "ReadingSimStd";
			readingOutThread.Start();

			Thread readingErrThread = new Thread(new ThreadStart(this.ReadSimulatorErrOutput));
			readingErrThread.Name = "ReadingSimErr";
			readingErrThread.Start();
		    
            // wait for initialization of simulator and try connecting to simulator
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.StartRemoteControl));
		}

		// waits for the simulator to initialize and connects to its remote control object
		private void StartRemoteControl(Object state)
		{
			for (int i = 0; i < tryToConnectCount; i++)
			{
				Thread.Sleep(tryToConnectDelay / ((i == 0) ? 2 : 1));

				try
				{
                    // connect to simulator and get remote control
                    if (remoteControlChannel == null)
					{
						// The channel is created once and reused by later tries and later runs
						// until Stop unregisters it.
						ListDictionary props = new ListDictionary();
						props.Add("name", "RemoteControlInNetSimGui");
						BinaryServerFormatterSinkProvider prov = new BinaryServerFormatterSinkProvider();
						prov.TypeFilterLevel = TypeFilterLevel.Low;
						remoteControlChannel = new PHP.Core.ShmChannel(props, new BinaryClientFormatterSinkProvider(), prov);
						ChannelServices.RegisterChannel(remoteControlChannel);
					}					

					if (remoteControl == null)
					{
						// GetObject only builds a proxy, and RegisterCallback is the first call
						// that reaches the simulator. If the simulator is not yet listening, that
						// call throws and the attempt is retried.
						remoteControl = (RemoteControl)Activator.GetObject(typeof(RemoteControl), "shm://NetSimServer/" + Simulator.RemoteControlObjectName);
						remoteControl.RegisterCallback(callbackObject);
						// start checking log; entries the simulator logged before the callback was
						// registered sent no NewEvent, so the first pass reads them at once
						WaitForNewLogEntry.Set();
						Thread checkingThread = new Thread(new ThreadStart(this.CheckSimulatorLog));
						checkingThread.Name = "CheckingSimLog";
						checkingThread.Start();
					}
				}
				catch (Exception ex)
				{
					// For example, the first failure prints "Try no. 1 ... (4 tries remain)".
					Console.WriteLine("Try no. {0} to connect to the simulator failed: {1} ({2} tries remain)", i + 1, ex.Message, tryToConnectCount - i - 1);
					remoteControl = null;
				}
                // finish if shutting down
				if (shuttingDown) return;

                if (remoteControlChannel != null && remoteControl != null)
					break;
			}

            if (remoteControlChannel != null && remoteControl != null)
				Console.WriteLine("Connected to the simulator.");
			else
				Console.WriteLine("Cannot connect to the simulator. However, the simulator might still be running and be controlled via commands in the 'Command Window'.");
		}

		/// <summary>
		/// Read blocks until output arrives and returns 0 at end of stream, which ends the loop;
		/// readChars starts at 1 only so the loop is entered.
		/// </summary>
		public void ReadSimulatorStdOutput()
		{
			char[] chars = new char[readBufferLen];
			int readChars = 1;

			while (simulatorProcess != null && readChars > 0)
				try
				{
					readChars = simulatorProcess.StandardOutput.Read(chars, 0, readBufferLen);
					MainForm.Instance.WriteToCommandTextBox(new string(chars, 0, readChars));
				}
				catch (Exception ex)
				{
					Console.WriteLine("Reading std simulator output error: " + ex.Message);
				}
		}

		/// <summary>
		/// Read on its own thread beside stdout so that neither pipe fills up and stalls the
		/// simulator.
		/// </summary>
		public void ReadSimulatorErrOutput()
		{
			char[] chars = new char[readBufferLen];
			int readChars = 1;

			while (simulatorProcess != null && readChars > 0)
				try
				{
					readChars = simulatorProcess.StandardError.Read(chars, 0, readBufferLen);
					MainForm.Instance.WriteToCommandTextBox(new string(chars, 0, readChars));
				}
				catch (Exception ex)
				{
					Console.WriteLine("Reading error simulator output error: " + ex.Message);
				}
		}

		// shuts down the simulator process (called from MainForm)
		public void Stop()
		{
			// Set first so that the connect loop and the log thread wind down before the process
			// goes away.
			shuttingDown = true;
			if (simulatorProcess == null)
				return;

			// try it nicely first
			SendToSimulator("exit");
			// The field is checked again because WaitForShutdown may clear it once exit takes
			// effect; the simulator gets 10 s to leave on its own.
			if (simulatorProcess != null && !simulatorProcess.WaitForExit(10000))
			{
				Console.WriteLine();
				Console.Write("Unable to shut down, sending kill signal... ");
				simulatorProcess.Kill();
			}

            if (remoteControl != null)
				remoteControl = null;

            if (remoteControlChannel != null)
			{
				// Unregistering and nulling the channel makes the next Start's connect task
				// register a fresh one.
				ChannelServices.UnregisterChannel(remoteControlChannel);
				remoteControlChannel = null;
			}
		}

		// waits for the simulatorProcess to quit and then updates everything
		private void WaitForShutdown()
		{
			// Blocks this dedicated thread until the process exits for any reason, including a
			// Kill from Stop.
			simulatorProcess.WaitForExit();
			
            MainForm.Instance.SetFocusSimulatorControls(false, true);
			if (MainForm.Instance.projectData != null)
				MainForm.Instance.projectData.SimulatorStopped();
			Console.WriteLine("Simulator stopped.");
			simulatorProcess = null;
			// the next Start connects anew; the log thread wakes and ends
			remoteControl = null;
			WaitForNewLogEntry.Set();
		}

		public void Pause(bool pause)
		{
            if (pause)
				SendToSimulator("pause");
			else
				SendToSimulator("resume");
		}

		public void EnableDisable(BasicObjectKind objKind, string name, bool enable)
		{
			// Only Node and Link produce a command, so enabling node A sends enable node "A";
			// other kinds are ignored.
			switch (objKind)
			{
				case BasicObjectKind.Node:
					SendToSimulator(string.Format("{0} node \"{1}\"", enable ? "enable" : "disable", name));                    
					break;
				case BasicObjectKind.Link:
					SendToSimulator(string.Format("{0} link \"{1}\"", enable ? "enable" : "disable", name));                    
					break;							
			}
		}

		private void SendToSimulator(string str)
		{
            // The newline ends the command line, and the same line is echoed into the command box.
            string line = str + System.Environment.NewLine;
            
			// With no process the write throws NullReferenceException, which is swallowed, so the
			// command is dropped.
			try
			{
				simulatorProcess.StandardInput.Write(line);
				MainForm.Instance.WriteToCommandTextBox(line);
			}
			catch(ArgumentOutOfRangeException) {}
			catch(NullReferenceException) {}

		}

		// thread which processes new log entries (waits on event WaitForNewLogEntry and processes new log entry (called MainForm.AddLogEntry))
		private void CheckSimulatorLog()
		{
			Event simEvent;
            
            while (remoteControl != null && !shuttingDown)
			{
                // wait for new log entry
				WaitForNewLogEntry.WaitOne();
				try
				{
					// Drains every pending entry on each wake, because an AutoResetEvent folds
					// several Set calls made before WaitOne into one wake.
					while (remoteControl != null && !shuttingDown && remoteControl.GetLogEntry(out simEvent, true))
						MainForm.Instance.NewLogEntry(simEvent);
				}
				catch (Exception ex)
				{
					if (!shuttingDown) Console.WriteLine("Error reading simulator log file: " + ex.Message);
				}
			}
		}

		// waff for new simulator log entry
		internal AutoResetEvent WaitForNewLogEntry = new AutoResetEvent(false);
	}
}
