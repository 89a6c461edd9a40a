using System;
using System.Diagnostics;
using System.Collections;
using System.Threading;

namespace NetSim.Core
{
	/// <summary>
	/// Network node of the simulation. Provides common functionality for all nodes - store all the
	/// adapters, modules and applications in their common containers. The node also provides
	/// method for packet manipulation like NewPacketToSend and NewPacketToReceive which give
	/// the packet to all applicable modules, and may even drop the packet.
	///	<para></para>
	/// This class also handles the start/stop/suspend/resume operations for all the applications
	/// running on the node.
	/// </summary>
	/// <seealso cref="NetSim.Core.StructureObject"/>
	/// <seealso cref="NetSim.Core.Simulator"/>
	/// <seealso cref="NetSim.Core.IAdapter"/>
	/// <seealso cref="NetSim.Core.IModule"/>
	/// <seealso cref="NetSim.Core.INodeApplication"/>
	public class Node: StructureObject
	{
		/// <summary>
		/// Hashtable iteration order is not insertion order, so every loop that takes the first
		/// adapter that matches picks by hash order.
		/// </summary>
		private Hashtable adapters;
		/// <summary>
		/// A module's index in this list is its ID. Received packets move from lower to higher
		/// indexes, and sent packets move from higher to lower indexes before reaching the
		/// adapters.
		/// </summary>
		private ArrayList modules;
		private Hashtable modulesByName;
		private ArrayList applications;

		/// <summary>
		/// When disabling a node, all its network adapters are disabled too.
		/// </summary>
		public override bool Enabled
		{
			get { return enabled; }
			set 
			{
				// Returning early here means adapters are only touched when the node state really
				// changes.
				if (enabled == value) return;
				// disable all its network adapters too
				foreach (DictionaryEntry de in adapters)
					((IAdapter)de.Value).Enabled = value;
				enabled = value;
			}
		}
		/// <summary>
		/// Nodes can always be disabled.
		/// </summary>
		public override bool CanDisable { get { return true; } }

		private bool enabled = true;
		/// <summary>
		/// Holds one gateway per network layer type, so a later SetDefaultGateway for the same type
		/// replaces the earlier one.
		/// </summary>
		private Hashtable defaultGateways = new Hashtable();

		/// <summary>
		/// Ininializes new Node object.
		/// </summary>
		public Node()
		{
			adapters = new Hashtable();
			modules = new ArrayList();
			modulesByName = new Hashtable();
			applications = new ArrayList();

			// we need notification from the Simulator 
			// for the simulation events 
			Simulator.GetInstance().StartEvent += new Simulator.StartEventDelegate(this.SimulatorStartEventHandler);
			Simulator.GetInstance().StopEvent += new Simulator.StopEventDelegate(this.SimulatorStopEventHandler);
			Simulator.GetInstance().SuspendEvent += new Simulator.StartEventDelegate(this.SimulatorSuspendEventHandler);
			Simulator.GetInstance().ResumeEvent += new Simulator.StopEventDelegate(this.SimulatorResumeEventHandler);
		}

		/// <summary>
		/// Sets node's default gateway for packets which cannot be routed to an exact destination.
		/// </summary>
		/// <param name="netType">A network layer type (<see cref="Packet.NetworkLayerPacketType"/>).</param>
		/// <param name="gateway">The network address of the gateway.</param>
		public void SetDefaultGateway(Packet.NetworkLayerPacketType netType, NetworkAddress gateway)
		{
			defaultGateways[netType] = gateway;
		}
	
		/// <summary>
		/// Adds net adapter in node. There cannot be two adapters with the
		/// same name.
		/// </summary>
		/// <param name="adapter"></param>
        public void AddAdapter(IAdapter adapter)
		{
			// The null check must come before Contains, because Hashtable.Contains throws on a
			// null key.
			if (adapter.Name == null)
				throw new InitializationException(String.Format("Cannot add adapter without name in node {0}", Name));
			if (adapters.Contains(adapter.Name))
				throw new InitializationException(String.Format("Duplicate adapter name {0} in node {1}", adapter.Name, Name));

			adapters.Add(adapter.Name, adapter);
			// The node is attached only after the name checks pass, so a rejected adapter never
			// gets a node.
			adapter.SetNode(this);
		}

		/// <summary>
		/// Finds a network adapter by its name. Returns null if not found.
		/// </summary>
		/// <param name="adapterName"></param>
		/// <returns></returns>
        public IAdapter GetAdapter(string adapterName)
		{
			return (IAdapter) adapters[adapterName];
		}


		/// <summary>
		/// Finds a module by its name. Returns null if not found.
		/// </summary>
		/// <param name="moduleName"></param>
		/// <returns></returns>
        public IModule GetModule(string moduleName)
		{
			return (IModule) modulesByName[moduleName];
		}


		/// <summary>
		/// Finds an application by its name. Note that every time a node application spawns
		/// new thread, that thread becomes a separate application. Returns null if 
		/// not found.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
        public INodeApplication GetApplication(string name) 
		{
			foreach (INodeApplication app in applications)
			{
				if (app.Name == name)
					return app;
			}
			return null;
		}


		/// <summary>
		/// Rejects a null or empty name, and returns null for an unknown kind or a missing item.
		/// </summary>
		public IStructureObject GetItem(NodeItemKind kind, string name)
		{
			if (name == null) throw new ArgumentNullException("name");
			if (name == string.Empty) throw new ArgumentException("Name should not be an empty string.", "name");
			switch (kind)
			{
				case NodeItemKind.Adapter: return GetAdapter(name);
				case NodeItemKind.Module: return GetModule(name);
				case NodeItemKind.Application: return GetApplication(name);
				default: return null;
			}
		}
		

		/// <summary>
		/// Adds module in the beginning of modules list. The same module cannot
		/// be added two times.
		/// </summary>
		/// <param name="module"></param>
        public void AddModule(IModule module)
		{
			// The module is appended at the end of the list, and the index ArrayList.Add returns
			// becomes its ID.
			int id = modules.Add(module);
			if (module.Name != null)
			{
				try
				{
					// Hashtable.Add throws ArgumentException on a duplicate key, which is rethrown
					// as an InitializationException. Modules with a null name are reachable by
					// index only.
					modulesByName.Add(module.Name, module);
				}
				catch (ArgumentException e)
				{
					modules.RemoveAt(id);
					throw new InitializationException(String.Format("Two modules have the same name '{0}'", module.Name), e);
				}
			}
			module.ID = id;

			// A module raises these events with its own ID, and the node uses that ID to continue
			// the chain from the module's position.
			module.SendNewPacketEvent += new Module.NewPacketDelegate(NewPacketToSend);
			module.ReceiveNewPacketEvent += new Module.NewPacketDelegate(NewPacketToReceive);
		}


		/// <summary>
		/// Adds application to be run on this node. The same application cannot
		/// be added two times.
		/// </summary>
		/// <param name="app"></param>
        public void AddNodeApplication(INodeApplication app)
		{
			// The thread is only created here. It starts when the simulator raises its Start
			// event.
			applications.Add (app);
			// create a new thread for every application
			app.MainThread = new Thread(new ThreadStart(app.Start));
			app.MainThread.Name = "NodeApplicationThread";
		}


		/// <summary>
		/// When no adapter was chosen, the same PacketInfo instance is handed to every adapter but
		/// the excluded one (the port a switched or repeated frame came in on).
		/// </summary>
		protected virtual void SendPacket(PacketInfo pInfo)
		{
			if (pInfo.UseAdapter != null)
				pInfo.UseAdapter.SendPacket(pInfo);
			else
				foreach (DictionaryEntry de in adapters)
					if (de.Value != pInfo.ExcludeAdapter)
						((IAdapter)de.Value).SendPacket(pInfo);
		}


		void SendPacketToAdapter(PacketInfo pInfo, IAdapter adapter)
		{
			adapter.SendPacket(pInfo);
		}


		/// <summary>
		/// Receives packet from network and gives it to modules to process
		/// </summary>
		/// <param name="pInfo"></param>
		public virtual void ReceivePacket(PacketInfo pInfo)
		{
			ReceivePacketInternal(0, pInfo);
		}


		/// <summary>
		/// The packet goes to the modules below the sender, then to the adapters. For example,
		/// module 3 passes it to 2, 1 and 0. Any module may set pInfo to null to drop it.
		/// </summary>
		public virtual void NewPacketToSend(object moduleID, PacketInfo pInfo)
		{
			Debug.Assert(moduleID is int && pInfo != null);
			
			// give the packet to previous modules
			for (int i = ((int)moduleID) - 1; i >= 0; i--)
			{
				((IModule)modules[i]).SendPacket(ref pInfo);
				// A dropped packet never reaches SendPacket.
				if (pInfo == null)
					break;
			}
			

			// add the packet in adapter
			if (pInfo != null)
				SendPacket(pInfo);
		}


		public virtual void NewPacketToReceive(object moduleID, PacketInfo pInfo)
		{
			Debug.Assert(moduleID is int && pInfo != null);

			// Processing resumes at the module after the sender, so module 2 hands the packet to
			// module 3 and onward.
			ReceivePacketInternal((int)moduleID +1, pInfo);
		}


		void ReceivePacketInternal(int startAt, PacketInfo pInfo)
		{
			// When a module nulls pInfo the chain stops. A packet that passes the last module is
			// not handled any further.
			for (int i = startAt; i < modules.Count; i++)
			{
				((IModule)modules[i]).ReceivePacket(ref pInfo);
				if (pInfo == null)
					return;
			}
		}


		/// <summary>
		/// Requires RemoteAddress to be set. Does nothing if an adapter or next hop is already
		/// chosen. It first tries an adapter that reaches the destination directly, then the
		/// default gateway for the address's packet type.
		/// </summary>
		public void InitPacketInfo(PacketInfo pi)
		{
			Debug.Assert(pi.RemoteAddress != null);
			if (pi.UseAdapter != null || pi.NextHopDestination != null)
				return;
			IAdapter adapter;
			NetworkAddress localAddr;

			foreach (DictionaryEntry de in adapters)
			{
				adapter = (IAdapter) de.Value;
				if (adapter.CanReach(pi.RemoteAddress, out localAddr))
				{
					pi.UseAdapter = adapter;
					pi.NextHopDestination = pi.RemoteAddress;
					if (pi.ThisMachine == null)
						pi.ThisMachine = localAddr;
					break;
				}
			}

			// if we haven't found usable adapter, try default gateways
			NetworkAddress nextTarget, remoteTarget;
			IAdapter remoteAdapter;
			if (pi.UseAdapter == null)
			{
				// The key is cast to NetworkLayerPacketType because the Hashtable compares boxed
				// keys, and entries were stored under that enum type. If no adapter reaches the
				// gateway, UseAdapter and NextHopDestination stay null.
				nextTarget = (NetworkAddress) defaultGateways[(Packet.NetworkLayerPacketType)pi.RemoteAddress.PacketType];
				if (nextTarget != null)
				{
					foreach (DictionaryEntry de in adapters)
					{
						remoteAdapter = (IAdapter) de.Value;
						if (remoteAdapter.CanReach(nextTarget, out remoteTarget))
						{
							pi.UseAdapter = remoteAdapter;
							if (pi.ThisMachine == null)
								pi.ThisMachine = remoteTarget;
							break;
						}
					}
					// we have found a working gateway
					// but we need an exact destination to forward the packet
					if (pi.UseAdapter != null)
						pi.NextHopDestination = nextTarget;
				}
			}
		}


		public bool IsLocalAddress(NetworkAddress address)
		{
			// The loopback address counts as local even if no adapter claims it.
			NetworkAddress loopback = address.Loopback;
			if (loopback != null && loopback.Equals(address))
				return true;

			foreach (DictionaryEntry de in adapters)
			{
				IAdapter adapter = (IAdapter) de.Value;
				if (adapter.IsLocalAddress(address))
					return true;
			}
			return false;
		}


		/// <summary>
		/// The first adapter that accepts wins. localAddress stays null when none does.
		/// </summary>
		public bool ShouldReceive(NetworkAddress address, out NetworkAddress localAddress)
		{
			localAddress = null;
			foreach (DictionaryEntry de in adapters)
			{
				IAdapter adapter = (IAdapter) de.Value;
				if (adapter.ShouldReceive(address, out localAddress))
					return true;
			}
			return false;
		}


		/// <summary>
		/// Handler of the Start event of the simulation.
		/// </summary>
		public void SimulatorStartEventHandler()
		{
			foreach (INodeApplication app in applications)
			{
				try
				{
					// A thread cannot be started twice, so on a repeated Start event the
					// ThreadStateException is ignored.
					app.MainThread.Start();
				}
				catch (ThreadStateException)
				{
				}
			}
		}

		/// <summary>
		/// Handler of the Stop event of the simulation.
		/// </summary>
		public void SimulatorStopEventHandler()
		{
			foreach (INodeApplication app in applications)
			{
				// The loop runs one step past the end of Threads, and that last step handles
				// MainThread. With 2 threads, j=0 and j=1 are the threads and j=2 is MainThread.
				for (int j=0; j <= app.Threads.Length; j++)
				{
					Thread t = (j == app.Threads.Length) ? app.MainThread : app.Threads[j];
					// Threads that are already aborting or aborted are skipped.
					if (t.ThreadState == System.Threading.ThreadState.AbortRequested || t.ThreadState == System.Threading.ThreadState.Aborted)
						continue;
					t.Abort();
				}
			}
		}

		/// <summary>
		/// Handler of the Resume event of the simulation.
		/// </summary>
		public void SimulatorResumeEventHandler()
		{
			foreach (INodeApplication app in applications)
			{
				for (int j=0; j <= app.Threads.Length; j++)
				{
					Thread t = (j == app.Threads.Length) ? app.MainThread : app.Threads[j];
					try
					{
						t.Resume();
					}
					catch (ThreadStateException)
					{
					};
				}
			}
		}

		/// <summary>
		/// Handler of the Suspend event of the simulation.
		/// </summary>
		public void SimulatorSuspendEventHandler()
		{
			foreach (INodeApplication app in applications)
			{
				for (int j=0; j <= app.Threads.Length; j++)
				{
					Thread t = (j == app.Threads.Length) ? app.MainThread : app.Threads[j];
					// Finished or aborting threads are skipped. Any other state error from Suspend
					// is ignored.
					if (t.ThreadState == System.Threading.ThreadState.StopRequested ||
						t.ThreadState == System.Threading.ThreadState.Stopped ||
						t.ThreadState == System.Threading.ThreadState.AbortRequested ||
						t.ThreadState == System.Threading.ThreadState.Aborted)
						continue;
					try
					{
						t.Suspend();
					}
					catch (ThreadStateException) {};
				}
			}
		}


	}
}
