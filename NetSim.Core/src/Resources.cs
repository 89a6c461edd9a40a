using System.Resources;
using System.Reflection;

namespace NetSim.Core
{
	/// <summary>
	/// Resources class which wraps a call to the obfuscated resource class
	/// of the assembly
	/// </summary>	
	public class Resources 
	{
		private static ResourceManager strings;

		static Resources()
		{
			// The base name must match the embedded resource name, or every lookup fails at
			// runtime.
			strings = new ResourceManager("NetSim.Core.Strings", Assembly.GetExecutingAssembly());
		}
	
		private Resources(){}
	
		public static string GetString(string id)
		{
			return strings.GetString(id);
		}

		public static string GetString(string id, params object[] args)
		{
			// A missing id makes GetString return null, and string.Format then throws.
			return string.Format(strings.GetString(id), args);
		}
	}
}
