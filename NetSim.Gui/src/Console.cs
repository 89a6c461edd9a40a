/*
 * Routes the GUI's text output through one static TextWriter assigned via Out; every Write and
 * WriteLine overload forwards straight to it, so Out must be set before the first write.
 */
using System;
using System.IO;




namespace NetSim.Gui
{
	public class Console
	{
		static TextWriter outWriter;

		public static TextWriter Out
		{
			get { return outWriter; }
			set { outWriter = value; }
		}

		private Console()
		{
		}

		public static void Write(string s)
		{
			outWriter.Write(s);
		}
		
		public static void Write(string format, params object[] arg)
		{
			outWriter.Write(format, arg);
		}
		
		public static void WriteLine(string s)
		{
			outWriter.WriteLine(s);
		}
		
		public static void WriteLine(string format, params object[] arg)
		{
			outWriter.WriteLine(format, arg);
		}

		public static void WriteLine()
		{
			outWriter.WriteLine();
		}
	}
}
