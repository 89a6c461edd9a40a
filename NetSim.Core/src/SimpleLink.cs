namespace NetSim.Core
{
	/// <summary>
	/// Summary description for SimpleLink.
	/// </summary>
	public class SimpleLink : Link
	{
		/// <summary>
		/// Uses Link's delivery to every attached adapter unchanged.
		/// </summary>
		public SimpleLink()
		{
		}
	}
}
