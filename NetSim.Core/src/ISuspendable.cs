/*
 * Exposes an enabled switch, a Reconfigure call and two capability flags.
 */
namespace NetSim.Core
{
	public interface ISuspendable
	{
		bool CanDisable { get; }
		
		bool CanReconfigure { get; }
		
		bool Enabled { get; set; }
		
		void Reconfigure();
	}
}
