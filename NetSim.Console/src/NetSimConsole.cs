/*
 * Runs a network simulator from the command line. Switches and the configuration file path are
 * parsed into static fields, the shared Simulator instance is configured and started, and control
 * passes to the chosen prompt mode; when that mode returns, the simulator is stopped. ParseArgs
 * must run first, because Main and ControlRunningSimulator read the fields it fills. The advanced
 * prompt splits each typed line into words, honouring quotes and backslashes, and passes them to
 * helpers that list nodes, links and events or turn single nodes and links on and off. Exceptions
 * are reported with the phase in which they occurred and the messages of their inner exceptions.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using NetSim.Core;

namespace NetSim.Console {
    /// <summary>
    /// Bit flags, so repeated -rc switches are OR'ed together; SharedMemory is the only flag
    /// besides None.
    /// </summary>
    [Flags]
    public enum RemoteControl {
        None = 0x00,
        SharedMemory = 0x01
    }
    /// <summary>
    /// Both channels can be set at once: "-rs:tcp -rs:shm" gives 0x03, and Main then turns on both
    /// channels.
    /// </summary>
    [Flags]
    public enum RemoteSockets {
        None = 0x00,
        TcpChannel = 0x01,
        ShmChannel = 0x02
    }
    /// <summary>
    /// Not a flags enum: each -pt switch overwrites the previous one, so the last one on the
    /// command line wins.
    /// </summary>
    public enum Prompt {
        None = 0,
        Simple = 1,
        Advanced = 2
    }
    class NetSimConsole {
        /// <summary>
        /// Shared between ParseArgs, which writes these fields, and Main and
        /// ControlRunningSimulator, which read them after parsing.
        /// </summary>
        private static RemoteControl remoteControl = RemoteControl.None;
        private static RemoteSockets remoteSockets = RemoteSockets.None;
        private static Prompt prompt = Prompt.Advanced;
        /// <summary>
        /// Stays null until ParseArgs sees an argument that does not start with '-'. Main later
        /// replaces it with the full path.
        /// </summary>
        private static string configFile = null;

        private static void Logo() {
            // The version is read from the assembly that declares Simulator, not from this console
            // program.
            Version version = Assembly.GetAssembly(typeof(Simulator)).GetName().Version;
            System.Console.WriteLine("Network Simulator {0}.{1} build {2}", version.Major, version.Minor, version.Build);
        }
        private static void Usage() {
            System.Console.WriteLine("Usage:");
            System.Console.WriteLine("netsim [-rc:shm] [-rs:shm] [-pt:simple|adv] [-h] <configuration file>");
            System.Console.WriteLine();
            System.Console.WriteLine("    -rc  Start remote control for the simulator");
            System.Console.WriteLine("           shm - use shared memory for remote control");
            System.Console.WriteLine("    -rs  Start remote sockets which allows redirection of any");
            System.Console.WriteLine("         application using WinSock to some virtual node");
            System.Console.WriteLine("           shm - use shared memory for communication");
            System.Console.WriteLine("    -pt  Prompt for controlling simulation directly from the command line");
            System.Console.WriteLine("         Defaults to simple");
            System.Console.WriteLine("           none - no control, neither the simulator cannot be stopped.");
            System.Console.WriteLine("                  used together with -rc");
            System.Console.WriteLine("           simple - only shutting down the simulator is available");
            System.Console.WriteLine("           adv - advanced command prompt allowing disabling and enabling");
            System.Console.WriteLine("                 parts of the simulator while it is running (default)");
            System.Console.WriteLine("    -h  Prints this help and exits");
            System.Console.WriteLine();
        }
        /// <summary>
        /// Returns false with a null error for -h, which Main turns into the usage text. It returns
        /// false with a message for a bad argument, and returns true (error "OK") only when a
        /// config file is given and some form of control is available. The first bad argument stops
        /// the scan, so later arguments are never checked.
        /// </summary>
        private static bool ParseArgs(string[] args, out string error) {
            // The loop has no braces; its whole body is the if/else below, and the checks after it
            // run once all arguments are read.
            for (int i = 0; i < args.Length; i++)
            if (args[i][0] == '-') {
                // The search starts after the leading '-', so "-rc:shm" gives colon = 3. Arguments
                // without a colon may only be "-h".
                int colon = args[i].IndexOf(':', 1);
                if (colon < 0) {
                    string command = args[i].Substring(1);
                    switch(command) {
                    case "h": // print help
                        error = null;
                        return false;
                    default:
                        error = string.Format("Invalid command '{0}'.", command);
                        return false;
                    }
                } else {
                    // For "-rc:shm" this takes "rc" as the command and "shm" as the value. "-rc:"
                    // gives an empty value and is rejected as invalid.
                    string command = args[i].Substring(1,colon-1);
                    string value = args[i].Substring(colon+1);
                    switch(command) {
                    case "rc":  // remote control
                        switch(value) {
                        case "shm": // shared memory
                            remoteControl |= RemoteControl.SharedMemory;
                            break;
                        default:
                            error = string.Format("Invalid value '{0}' for -{1}.", value, command);
                            return false;
                        }
                        break;
                    case "rs":  // remote sockets
                        switch(value) {
                        case "tcp": // tcp channel
                            remoteSockets |= RemoteSockets.TcpChannel;
                            break;
                        case "shm": // shared memory channel
                            remoteSockets |= RemoteSockets.ShmChannel;
                            break;
                        default:
                            error = string.Format("Invalid value '{0}' for -{1}.", value, command);
                            return false;
                        }
                        break;
                    case "pt":  // prompt
                        switch(value) {
                        case "none":
                            prompt = Prompt.None;
                            break;
                        case "simple":
                            prompt = Prompt.Simple;
                            break;
                        case "adv":
                            prompt = Prompt.Advanced;
                            break;
                        default:
                            error = string.Format("Invalid value '{0}' for -{1}.", value, command);
                            return false;
                        }
                        break;
                    default:
                        error = string.Format("Invalid command -{0}.", command);
                        return false;
                    }
                }
            } else {
                // Any argument not starting with '-' counts as the config path, so a second such
                // argument is an error rather than an override.
                if (configFile != null) {
                    error = string.Format("Configuration file specified twice: '{0}'; '{1}'", configFile, args[i]);
                    return false;
                }
                configFile = args[i];
            }
            // Checked only after all arguments are read, so the path may appear before or after
            // the switches.
            if (configFile == null) {
                error = "No configuration file specified.";
                return false;
            }
            // With no prompt and no remote control, nothing could stop the run, so this
            // combination is refused.
            if (prompt == Prompt.None && remoteControl == RemoteControl.None) {
                error = "Neither controling the simulator via command line nor remote control is specified.";
                return false;
            } else {
                error = "OK";
                return true;
            }
        }

        private static void ControlRunningSimulator() {
            // Simple mode returns on the first Enter, advanced mode returns on "exit" or end of
            // input, and None mode blocks on WaitForStop. In all three cases Main goes on to Stop
            // the simulator.
            if (prompt == Prompt.Simple) {
                System.Console.WriteLine();
                System.Console.WriteLine("Press Enter to exit...");
                System.Console.ReadLine();
            }
            else if (prompt == Prompt.Advanced)
                AdvancedPrompt();
            else
                Simulator.GetInstance().WaitForStop.WaitOne();
        }
        /// <summary>
        /// A read-dispatch loop. The exit flag is set only by "exit", and end of input breaks out
        /// directly. Both lead back to Main's shutdown.
        /// </summary>
        private static void AdvancedPrompt() {
            System.Console.WriteLine("Type 'help' for the list of options.");
            System.Console.WriteLine();
            bool exit = false;
            while(!exit) {
                System.Console.Write("netsim> ");
                string line = System.Console.ReadLine();
                // ReadLine gives null when standard input is closed; treating that as exit keeps
                // the loop from spinning on a closed stream.
                if (line == null)
                    break;
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                // line is non-empty after Trim, but a line made only of quotes gives an empty
                // list, which is skipped like an empty line.
                IList cmds = LineToCommands(line);
                if (cmds.Count == 0)
                    continue;
                // Reset on each line. Only the list, enable and disable helpers (through their out
                // argument) and unknown words set it, so pause, resume and help never print the
                // error line.
                bool error = false;
                // Matching is exact and case-sensitive, so "Exit" or "LIST nodes" fall to the
                // default case.
                switch((string)cmds[0]) {
                case "exit":
                    exit = true;
                    break;
                case "help":
                    System.Console.WriteLine("disable link <name>         list nodes         help");
                    System.Console.WriteLine("enable link <name>          list links         exit");
                    System.Console.WriteLine("disable node <name>         list events        pause");
                    System.Console.WriteLine("enable node <name>                             resume");
                    break;
                case "list": {
                        // The verb is removed so each helper sees only its own arguments; "list
                        // nodes" reaches PromptList as ["nodes"].
                        cmds.RemoveAt(0);
                        PromptList(cmds, out error);
                        break;
                    }
                case "disable": {
                        cmds.RemoveAt(0);
                        PromptEnableDisable(cmds, false, out error);
                        break;
                    }
                case "enable": {
                        cmds.RemoveAt(0);
                        PromptEnableDisable(cmds, true, out error);
                        break; 
                    }
                case "pause":
                    Simulator.GetInstance().Pause();
                    break;
                case "resume":
                    Simulator.GetInstance().Resume();
                    break;
                default:
                    error = true;
                    break;
                }
                if (error)
                    System.Console.WriteLine("Wrong command. Type 'help' for the list of options.");
            }
        }
        /// <summary>
        /// Splits a line on spaces and tabs outside quotes. Quotes only switch quoting on and off
        /// and are never stored. For example, disable node "my node" gives ["disable","node","my
        /// node"], and ab"c d" joins into the single word "abc d".
        /// </summary>
        private static IList LineToCommands(string line) {
            ArrayList ret = new ArrayList();
            bool inQuotes = false;
            bool esc = false;
            StringBuilder cmd = new StringBuilder();
            foreach (char c in line) {
                // A backslash is consumed here and only sets esc, which the next character clears:
                // a quote or backslash right after it is kept, any other character is read as usual.
                if (!esc && c == '\\') {
                    esc = true;
                    continue;
                }
                switch(c) {
                // Runs of separators give no empty words because a word is added only when cmd
                // holds characters; an empty "" pair likewise gives no word.
                case ' ': case '\t':
                    if (inQuotes)
                        cmd.Append(c);
                    else if (cmd.Length > 0) {
                        ret.Add(cmd.ToString());
                        cmd.Remove(0, cmd.Length);
                    }
                    break;
                // Only a quote right after a backslash is kept as text, so a\"b gives a"b. A bare
                // quote toggles inQuotes even in the middle of a word.
                case '"':
                    if (esc)
                        cmd.Append(c);
                    else
                        inQuotes = !inQuotes;
                    break;
                default:
                    cmd.Append(c);
                    break;
                }
                // Cleared after every character that is not consumed as an escape, so "\\" yields
                // one kept backslash and the escape never carries over past one character.
                esc = false;
            }
            // Adds the last word, which has no trailing separator; an unclosed quote simply runs
            // to the end of the line.
            if (cmd.Length > 0)
                ret.Add(cmd.ToString());
            return ret;
        }
        /// <summary>
        /// Expects exactly one argument, so "list nodes extra" is an error. Each listed object
        /// shows its state, and a trailing "*" marks objects whose CanDisable is false.
        /// </summary>
        private static void PromptList(IList commands, out bool error) {
            // Starts as an error and is cleared only after a listing is printed, so each early
            // return reports a bad command.
            error = true;
            if (commands.Count != 1)
                return;
            IList objects;
            switch((string)commands[0]) {
            case "nodes":
                objects = Simulator.GetInstance().Nodes;
                break;
            case "links":
                objects = Simulator.GetInstance().Links;
                break;
            case "events":
                PromptListEvents(out error);
                return;
            default:
                return;
            }
            // Each element is cast to StructureObject by the foreach, since Nodes and Links are
            // used here as plain ILists.
            foreach (StructureObject so in objects)
                System.Console.WriteLine("{0} [{1}]{2}", so.Name, so.Enabled ? "enabled" : "disabled", so.CanDisable ? "" : "*");
            error = false;
        }
        /// <summary>
        /// Reads log entries until GetLogEntry returns false; each call hands out the next entry.
        /// </summary>
        private static void PromptListEvents(out bool error) {
            // Listing events never counts as a wrong command; an empty log gets its own message
            // instead.
            error = false;
            bool some = false;
            Event e;
            while(Simulator.GetInstance().Events.GetLogEntry(out e, true)) {
                some = true;
                System.Console.WriteLine("{0} {1}: {2}", e.Time, e.Type, e.Message);
                if (e.Exception != null) {
                    System.Console.WriteLine("   Exception:");
                    System.Console.WriteLine("   {0}", e.Exception.Message);
                }
            }
            if (!some)
                System.Console.WriteLine("No events in the event log.");
        }
        /// <summary>
        /// Expects exactly two arguments, a kind and a name, such as ["node","A"]. Missing, fixed
        /// or already-set objects print their own message but do not set error, so the generic
        /// error line is shown only for a wrong shape or kind.
        /// </summary>
        private static void PromptEnableDisable(IList commands, bool enable, out bool error) { 
            error = true;
            if (commands.Count != 2)
                return;
            StructureObject so;
            // Given an out-of-range value only so that it is definitely assigned; every path that
            // reaches the checks below sets Node or Link.
            BasicObjectKind kind = (BasicObjectKind)int.MaxValue;
            switch((string)commands[0]) {
            case "node":
                so = Simulator.GetInstance().GetNode((string)commands[1]);
                kind = BasicObjectKind.Node;
                break;
            case "link":
                so = Simulator.GetInstance().GetLink((string)commands[1]);
                kind = BasicObjectKind.Link;
                break;
            default:
                return;
            }
            
            // Checked in order: existence, then CanDisable, then current state. For "enable node
            // A" with A already enabled, this prints: node "A" is already enabled.
            if (so == null)
                System.Console.WriteLine("{0} \"{1}\" doesn't exist", commands[0], commands[1]);
            else if (!so.CanDisable)
                System.Console.WriteLine("{0} \"{1}\" doesn't support enabling/disabling", commands[0], so.Name);
            else if (so.Enabled == enable)
                System.Console.WriteLine("{0} \"{1}\" is already {2}", commands[0], so.Name, enable ? "enabled" : "disabled");
            else {
                // Passes so.Name, the name held by the found object, rather than the typed text.
                // The message below echoes the kind as typed, such as "node".
                if (kind == BasicObjectKind.Node)
                    Simulator.GetInstance().EnableDisableNode(so.Name, enable);
                else
                    Simulator.GetInstance().EnableDisableLink(so.Name, enable);
                System.Console.WriteLine("{0} \"{1}\" {2}", commands[0], so.Name, enable ? "enabled" : "disabled");
            }
            // Reached on every path after a valid kind, including the three refusal messages
            // above.
            error = false;
        }

        /// <summary>
        /// Marks the main thread as a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            Logo();

            string error;
            // A null error means -h was given, so usage is shown instead of an error. Both cases
            // wait for Enter before returning, which keeps the output visible in a console window
            // that closes on exit.
            if (!ParseArgs(args, out error)) {
                if (error != null) {
                    System.Console.WriteLine("Wrong command line arguments: " + error);
                    System.Console.WriteLine("Use -h for more information.");
                } else
                    Usage();
                System.Console.WriteLine("Press enter to exit..");
                System.Console.ReadLine();
                return;
            }
            // The existence check uses the path as typed, relative to the starting directory; a
            // missing file returns at once, without waiting for Enter.
            if (!File.Exists(configFile)) {
                System.Console.WriteLine("Configuration file ({0}) not found.", configFile);
                return;
            }
            // The full path must be taken before the directory changes. Otherwise a relative
            // "cfg/net.xml" run from C:\work would be looked up as C:\work\cfg\cfg\net.xml once
            // the current directory becomes C:\work\cfg.
            configFile = Path.GetFullPath(configFile);
            Environment.CurrentDirectory = Path.GetDirectoryName(configFile);
            // Records the last phase that finished, so the catch can name the failing phase: an
            // exception thrown by Start arrives with stage 1 and is reported as "while starting
            // the simulator".
            int stage = 0;
            try {
                System.Console.Write("Configuring simulator... ");
                Simulator.GetInstance().Configure(configFile);
                System.Console.WriteLine("Done.");
                stage = 1;
                
                // The remote options are set after Configure succeeds and before Start, so a
                // configuration failure leaves them unset.
                if ((remoteControl & RemoteControl.SharedMemory) == RemoteControl.SharedMemory)
                    Simulator.GetInstance().UseRemoteControl = true;
                if ((remoteSockets & RemoteSockets.TcpChannel) == RemoteSockets.TcpChannel)
                    Simulator.GetInstance().UseRemoteSocketsTcp = true;
                if ((remoteSockets & RemoteSockets.ShmChannel) == RemoteSockets.ShmChannel)
                    Simulator.GetInstance().UseRemoteSocketsShm = true;

                System.Console.Write("Starting simulator... ");
                Simulator.GetInstance().Start();
                System.Console.WriteLine("Done.");
                stage = 2;

                // Blocks until the chosen prompt mode returns; Stop below runs only after that.
                ControlRunningSimulator();
                stage = 3;

                System.Console.Write("Shutting down simulator... ");
                Simulator.GetInstance().Stop();
                System.Console.WriteLine("Done.");
                stage = 4;
            }
            catch (Exception e) {
                // Stage 4 is set only after the last step, so every exception arrives with stage 0
                // to 3 and gets a phase description.
                string when = string.Empty;
                switch(stage) {
                case 0:
                    when = "while configuring simulator";
                    break;
                case 1:
                    when = "while starting the simulator";
                    break;
                case 2:
                    when = "while the simulator is running";
                    break;
                case 3:
                    when = "while stopping the simulator";
                    break;
                }
                // Prints the outer message first; "Details:" and the inner messages follow only
                // when there is an inner exception.
                System.Console.WriteLine("Error occured {0}: {1}", when, e.Message);
                if (e.InnerException != null)
                    System.Console.WriteLine("Details:");
                // Walks the whole inner-exception chain, printing one message per level, from the
                // outermost inner exception to the innermost.
                while (e.InnerException != null) {
                    System.Console.WriteLine(e.InnerException.Message);
                    e = e.InnerException;
                }
            }
        }
    }
}
