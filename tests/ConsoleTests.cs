/*
 * Runs the console program in-process through ConsoleProgram.Run, which takes a command line and
 * the text for its standard input and returns what the program printed; each test checks that text
 * for messages. Several tests first write a small configuration into a Paths.Scratch folder. One
 * test instead configures the Simulator.GetInstance singleton directly, inside Isolated.Run.
 */
using System.IO;
using NetSim.Core;
using Xunit;

namespace NetSim.Tests
{
	/// <summary>Jobs 1 to 4: the console program's command line, configuration, run and prompt.</summary>
	public class ConsoleTests
	{
		/// <summary>
		/// Quoted, as the scratch files below are, so that the path is passed as one argument even
		/// if it contains spaces.
		/// </summary>
		private static readonly string Simple = "\"" + Paths.Sample("simple/simple.xml") + "\"";

		[Fact]
		public void CommandLineIsCheckedBeforeAnythingStarts()
		{
			// Each case below breaks one rule while its other arguments are valid, so the message
			// checked names that rule. The cases are an unknown switch, a bad -pt value, the same
			// file given twice, no file, -pt:none, and a file that does not exist.
			Assert.Contains("Usage:", ConsoleProgram.Run("-h", ""));
			Assert.Contains("Invalid command -xx.", ConsoleProgram.Run("-xx:1 " + Simple, ""));
			Assert.Contains("Invalid value 'fast' for -pt.", ConsoleProgram.Run("-pt:fast " + Simple, ""));
			Assert.Contains("Configuration file specified twice", ConsoleProgram.Run(Simple + " " + Simple, ""));
			Assert.Contains("No configuration file specified.", ConsoleProgram.Run("-pt:simple", ""));
			Assert.Contains("Neither controling the simulator", ConsoleProgram.Run("-pt:none " + Simple, ""));
			Assert.Contains("Configuration file (nowhere.xml) not found.", ConsoleProgram.Run("nowhere.xml", ""));
		}

		[Fact]
		public void ConfigurationErrorsNameTheStage()
		{
			string dir = Paths.Scratch("badextension");
			string file = Path.Combine(dir, "net.xml");
			File.WriteAllText(file, "<NetSim><Extension path=\"Missing.dll\"/><Network><Links/><Nodes/></Network></NetSim>");
			// With -pt:simple, the single newline given as input is what ends the simple prompt
			// (see SimplePromptStopsOnEnter), should the run get that far.
			string output = ConsoleProgram.Run("-pt:simple \"" + file + "\"", "\n");
			Assert.Contains("Error occured while configuring simulator: Extension file Missing.dll cannot be found", output);

			File.WriteAllText(file, "<NetSim><Network><Links/><Nodes><Node name=\"A\" class=\"No.Such\"/></Nodes></Network></NetSim>");
			Assert.Contains("Type No.Such cannot be found in any extension assembly.", ConsoleProgram.Run("-pt:simple \"" + file + "\"", "\n"));
		}

		[Fact]
		public void ConfigurationFilesAreOnlyRead()
		{
			Isolated.Run(ConfigureFromFileOpenForReading);
		}

		private static void ConfigureFromFileOpenForReading()
		{
			// A link's file held open by a reader that lets others only read it is configured from.
			string dir = Paths.Scratch("readonlyconfig");
			File.WriteAllText(Path.Combine(dir, "wire.xml"), "<Link/>");
			File.WriteAllText(Path.Combine(dir, "net.xml"), "<NetSim><Network><Links>" +
				"<Link name=\"Wire\" class=\"NetSim.Core.SimpleLink\" config=\"wire.xml\"/></Links><Nodes/></Network></NetSim>");
			// FileShare.Read lets others open the file only for reading, so any open of wire.xml
			// that asks for write access fails while this stream is held. The assert below then
			// shows that the link was configured all the same.
			using (new FileStream(Path.Combine(dir, "wire.xml"), FileMode.Open, FileAccess.Read, FileShare.Read))
				Simulator.GetInstance().Configure(Path.Combine(dir, "net.xml"));
			Assert.NotNull(Simulator.GetInstance().GetLink("Wire"));
		}

		[Fact]
		public void SimplePromptStopsOnEnter()
		{
			string output = ConsoleProgram.Run("-pt:simple " + Simple, "\n");
			Assert.Contains("Starting simulator... Done.", output);
			Assert.Contains("Shutting down simulator... Done.", output);
		}

		[Fact]
		public void AdvancedPromptListsAndSwitchesElements()
		{
			// With no -pt switch this script goes to the advanced prompt. Alpha is disabled twice
			// to draw the already-disabled answer. Gamma, the bare list and the empty quoted name
			// are there for the error answers.
			string output = ConsoleProgram.Run(Simple,
				"help\nlist nodes\ndisable node Alpha\ndisable node Alpha\nlist nodes\nenable node Alpha\n" +
				"disable link \"Wire\"\nlist links\ndisable node Gamma\nlist events\nlist\n\"\"\nexit\n");
			Assert.Contains("disable link <name>", output);
			Assert.Contains("Alpha [enabled]", output);
			Assert.Contains("node \"Alpha\" disabled", output);
			Assert.Contains("node \"Alpha\" is already disabled", output);
			Assert.Contains("Alpha [disabled]", output);
			Assert.Contains("node \"Alpha\" enabled", output);
			Assert.Contains("Wire [disabled]", output);
			Assert.Contains("node \"Gamma\" doesn't exist", output);
			Assert.Contains("Wrong command.", output);
			Assert.Contains("Shutting down simulator... Done.", output);
		}

		[Fact]
		public void NetworkWithoutNodesStartsPausesAndStops()
		{
			string file = Path.Combine(Paths.Scratch("nonodes"), "net.xml");
			// The network has only a link and an empty Nodes list; run at the advanced prompt, it
			// must pause, resume and exit without logging an error.
			File.WriteAllText(file, "<NetSim><Network><Links><Link name=\"Wire\" class=\"NetSim.Core.SimpleLink\"/></Links><Nodes/></Network></NetSim>");
			string output = ConsoleProgram.Run("\"" + file + "\"", "pause\nresume\nexit\n");
			Assert.Contains("Starting simulator... Done.", output);
			Assert.Contains("Shutting down simulator... Done.", output);
			Assert.DoesNotContain("Error occured", output);
		}
	}
}
