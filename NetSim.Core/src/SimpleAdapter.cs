namespace NetSim.Core
{
	/// <summary>
	/// This class represents a router's/host's physical adapter
	/// </summary>
	public class SimpleAdapter : Adapter
	{
		/// <summary>
		/// Instantiates the SimpleAdapter class
		/// </summary>
		public SimpleAdapter ()
		{
		}

		public override int MTU
		{
			// No size limit on packets sent through this adapter.
			get { return int.MaxValue; }
		}

		/// <summary>
		/// Each adapter gets a new unique address when it is constructed.
		/// </summary>
		private SimpleLinkLayerAddress address = new SimpleLinkLayerAddress();

		public override NetworkAddress HardwareAddress
		{
			get { return this.address; }
		}

	}
}
