using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The simulator is a process-wide singleton: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetSim.Tests
{
	/// <summary>Paths of the checkout and its run folder, found from the test assembly.</summary>
	public static class Paths
	{
		public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Paths).Assembly.Location), "..", ".."));
		public static readonly string Run = Path.Combine(Root, "run");
		public static string Sample(string name) { return Path.Combine(Root, "samples", name); }

		/// <summary>A fresh folder under tests/results for files a test writes.</summary>
		public static string Scratch(string name)
		{
			string dir = Path.Combine(Root, "tests", "results", name);
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			return dir;
		}
	}

	/// <summary>Runs the console program as a user does: mono run/NetSimConsole.exe.</summary>
	public static class ConsoleProgram
	{
		public static Process Start(string arguments, string workingDirectory = null)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Paths.Run, "NetSimConsole.exe") + "\" " + arguments);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.WorkingDirectory = workingDirectory ?? Paths.Root;
			return Process.Start(info);
		}

		/// <summary>Types the input lines, closes the input and returns all the program printed.</summary>
		public static string Run(string arguments, string input, int timeoutMs = 60000)
		{
			using (Process p = Start(arguments))
			{
				var stdout = p.StandardOutput.ReadToEndAsync();
				var stderr = p.StandardError.ReadToEndAsync();
				p.StandardInput.Write(input);
				p.StandardInput.Close();
				if (!p.WaitForExit(timeoutMs))
				{
					p.Kill();
					throw new TimeoutException("The console did not end: " + stdout.Result);
				}
				return stdout.Result + stderr.Result;
			}
		}
	}

	/// <summary>
	/// Runs a static test body in a new AppDomain, so that the Simulator singleton and the thread
	/// pool start anew for it.
	/// </summary>
	public static class Isolated
	{
		private class Runner : MarshalByRefObject
		{
			public string Run(CrossAppDomainDelegate body)
			{
				try { body(); return null; }
				catch (Exception e) { return e.ToString(); }
			}
		}

		public static void Run(CrossAppDomainDelegate body)
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			AppDomain domain = AppDomain.CreateDomain("test", null, setup);
			try
			{
				Runner runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
				string failure = runner.Run(body);
				if (failure != null)
					Assert.Fail(failure);
			}
			finally
			{
				try { AppDomain.Unload(domain); } catch (CannotUnloadAppDomainException) { }
			}
		}
	}
}
