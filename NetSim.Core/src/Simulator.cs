/*
 * Holds the single simulator instance, built by the static constructor, which owns the extension
 * assemblies, the named nodes and links, the packet factory tables, the event log and the timer.
 * Configure reads the main XML file, loads extension assemblies and their packet factories, then
 * builds links before nodes so adapters can find their link by name. Every configured class is
 * created by reflection with a parameterless constructor, searched through the extension list
 * starting with this assembly. Start registers remoting channels, publishes the optional remote
 * sockets and remote control services and fires the start event. Stop undoes this in reverse
 * order, and Pause and Resume flip the running flag, the managed thread pool and their own events.
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Collections.Specialized;
using System.Collections;
using System.Diagnostics;
using System.Threading;

using ShmChannel = PHP.Core.ShmChannel;

namespace NetSim.Core
{
	public class Simulator
	{
		/*
		 * Constants
		 */
		public const string RemoteSocketsManagerObjectName   = "SimulatorRemoteSocketsManager";
		
		/// <summary>
		/// Name under which RemoteControl is published as a well-known singleton; clients have to
		/// use the same name to reach it.
		/// </summary>
		public static readonly string RemoteControlObjectName = "SimulatorRemoteControl";

		/// <summary>
		/// Element names compared exactly and case-sensitively by Configure and the network
		/// builders.
		/// </summary>
		public const string ExtensionXmlNodeName           = "Extension";
		public const string NetworkStructureXmlNodeName	   = "Network";
		public const string NodesXmlNodeName			   = "Nodes";
		public const string LinksXmlNodeName			   = "Links";
		public const string NodeXmlNodeName				   = "Node";
		public const string LinkXmlNodeName				   = "Link";
		public const string AdapterXmlNodeName			   = "Adapter";
		public const string ModuleXmlNodeName			   = "Module";
        public const string ApplicationXmlNodeName		   = "Application";

		/// <summary>
		/// In this class it only gates the Debug trace lines written when remote control starts and
		/// stops.
		/// </summary>
		public static bool Verbose = true;

		/*
		 * Singleton instance
		 */
		private static Simulator simulator;

		/*
		 * Data members
		 */
		
		private string mainConfigFile;

		/// <summary>
		/// Absolute path resolved from the current directory before the file is opened, so it is
		/// set even when loading then fails; null until Configure runs.
		/// </summary>
		public string MainConfigFile { get { return mainConfigFile; } }

		/// <summary>
		/// True only after Start or Resume completes; Pause and Resume read it to ignore repeated
		/// calls.
		/// </summary>
		private bool running;
		public bool Running { get { return running; } }

		private RemoteSocketsManager remoteSocketsManager;

        /// <summary>
        /// Three states: -1 unset, 0 false, 1 true. Unset reads as false, and the setter throws on
        /// any second assignment, even with the same value; the Shm and RemoteControl flags below
        /// follow the same scheme.
        /// </summary>
        private int useRemoteSocketsTcp = -1;

		public bool UseRemoteSocketsTcp
		{
			get { return useRemoteSocketsTcp == 1; }
			set 
			{
				if (useRemoteSocketsTcp != -1)
					throw new InitializationException("UseRemoteSocketsTcp can be set only once.");
				useRemoteSocketsTcp = (value == true) ? 1 : 0;
			}
		}

        private int useRemoteSocketsShm = -1;

		public bool UseRemoteSocketsShm
		{
			get { return useRemoteSocketsShm == 1; }
			set 
			{
				if (useRemoteSocketsShm != -1)
					throw new InitializationException("UseRemoteSocketsShm can be set only once.");
				useRemoteSocketsShm = (value == true) ? 1 : 0;
			}
		}

		/// <summary>
		/// Kept so ShutdownChannels can unregister exactly the channel objects InitializeChannels
		/// registered.
		/// </summary>
		private System.Runtime.Remoting.Channels.IChannel remoteSocketsTcpChannel;

		private System.Runtime.Remoting.Channels.IChannel remoteSocketsShmChannel;

        private int useRemoteControl = -1;
		public bool UseRemoteControl
		{
			get { return useRemoteControl == 1; }
			set 
			{
				if (useRemoteControl != -1)
					throw new InitializationException("UseRemoteControl can be set only once.");
				useRemoteControl = (value == true) ? 1 : 0;
			}
		}

		/// <summary>
		/// Null until StartRemoteControl runs; the enable/disable methods notify it of changes only
		/// when it is set.
		/// </summary>
		private RemoteControl remoteControl;

		/// <summary>
		/// Assemblies searched in order for configured classes; this assembly is added first by
		/// Initialize, then extensions follow in file order.
		/// </summary>
		private ArrayList extensions;
		/// <summary>
		/// Node name to Node; CreateNetworkNode turns a duplicate name into an
		/// InitializationException.
		/// </summary>
		private Hashtable nodes;

		/// <summary>
		/// Link name to Link; a duplicate link name surfaces as the Hashtable's own
		/// ArgumentException.
		/// </summary>
		private Hashtable links;

		/// <summary>
		/// Index is a packet group.
		/// </summary>
		private Hashtable[] packetFactories;

		private EventLog eventLog;

		/// <summary>
		/// Static and read through the static Timer property, but created by Initialize when the
		/// static constructor runs.
		/// </summary>
		private static SimulationTimer timer;

		public static readonly Random Random;

		public readonly ManualResetEvent WaitForStop = new ManualResetEvent(false);

		/*
		 * Methods and constructors
		 */
		
		static Simulator()
		{
			Random = new Random();

			// The static constructor runs once before any static member is used, so GetInstance
			// finds an initialized instance; an exception here makes the whole type unusable.
			simulator = new Simulator();
			simulator.Initialize();
		}

		/// <summary>
		/// Private, so the instance made by the static constructor is the only one.
		/// </summary>
		private Simulator() {}

		private void Initialize()
		{
			eventLog = new EventLog();

			extensions = new ArrayList();
            // Searched first, so a class name defined here wins over the same name in any
            // extension.
            extensions.Add(Assembly.GetExecutingAssembly());

			nodes = new Hashtable();
			links = new Hashtable();

			timer = new SimulationTimer();

			// One table per packet group, indexed by (int)group and sized by the _max sentinel.
			packetFactories = new Hashtable[(int)Packet.PacketGroup._max];
			for (int i = 0; i < 3; i++)
				packetFactories[i] = new Hashtable();
		}

		/// <summary>
		/// The assert is checked only in debug builds.
		/// </summary>
		public static Simulator GetInstance()
		{			
			System.Diagnostics.Debug.Assert(simulator != null, "Simulator is null - why? It is initialized in the type constructor...");
			return simulator;
		}
		
		/// <summary>
		/// Extensions load first so that classes named under Network can come from them; schema
		/// violations are rewrapped as InitializationException, and once the reader exists it is
		/// closed in every case.
		/// </summary>
		public void Configure(string configPath)
		{
			mainConfigFile = Path.GetFullPath(configPath);

			XmlValidatingReader reader;

			try 
			{
				XmlTextReader textReader = new XmlTextReader(configPath);
            
				// Validation uses whatever schema the document itself declares; none is added
				// here.
				reader = new XmlValidatingReader(textReader);
			} 
			catch (FileNotFoundException e)
			{
				throw new InitializationException(String.Format("Main configuration file {0} was not found", configPath), e);
			}

			try
			{
				XmlDocument document = new XmlDocument();
				document.Load(reader);
				XmlElement documentElement = document.DocumentElement;
			
				LoadExtensions(documentElement.GetElementsByTagName(ExtensionXmlNodeName));

				// GetElementsByTagName searches all descendants, not only direct children, so zero
				// or several Network elements both fail.
				XmlNodeList networkStructure = documentElement.GetElementsByTagName(NetworkStructureXmlNodeName);
				if (networkStructure.Count != 1)
					throw new InitializationException(String.Format("Only one Network element expected in {0}", configPath));
				CreateNetworkStructure(networkStructure[0]);
			} 
			catch (System.Xml.Schema.XmlSchemaException e)
			{
				throw new InitializationException(String.Format("Main configuration file {0} does not conform to the XML schema", configPath), e);
			}
			finally
			{
				reader.Close();
			}
		}

		/// <summary>
		/// Each Extension needs a path attribute; its assembly is appended to the search list, then
		/// its PacketFactory children are instantiated from that assembly alone and registered for
		/// every group and identification pair they report.
		/// </summary>
		private void LoadExtensions(XmlNodeList list)
		{
			foreach (XmlNode node in list)
			{
				try
				{
					XmlAttribute pathAttribute = node.Attributes["path"];
					if (pathAttribute == null)
						throw new InitializationException("'path' attribute is required for node 'Extension'");

					Assembly extAssembly = Assembly.LoadFrom(pathAttribute.InnerText);
					extensions.Add(extAssembly);
                    
					// load the packet factory
					if (node.HasChildNodes)
					{
						// Walks direct children only; elements with other names are ignored.
						for (XmlNode packetFactoryNode = node.FirstChild; packetFactoryNode != null; packetFactoryNode = packetFactoryNode.NextSibling)
							if (packetFactoryNode.Name == "PacketFactory")
							{
								XmlAttribute classAttribute = packetFactoryNode.Attributes["class"];
								if (classAttribute == null)
									throw new InitializationException("'PacketFactory' node should have 'class' attribute");

								// Looked up only in this extension's assembly; null means the
								// class is not defined there.
								PacketFactory pf = (PacketFactory)this.GetInstanceByNameFromAssembly(classAttribute.InnerText, typeof(PacketFactory), extAssembly);
								
								if (pf == null)
									throw new InitializationException(String.Format("Cannot create '{0}' instance from {1} assembly", classAttribute.InnerText, extAssembly.GetName()));
								else
									foreach (PacketFactory.SupportedPacket supported in pf.Supports)
									{
										try
										{
											// The first factory registered for a group and
											// identification pair keeps it; Hashtable.Add throws
											// on a repeat, which is only logged.
											this.packetFactories[(int) supported.Group].Add(supported.Identification, pf);
										}
										catch (ArgumentException e)
										{
											GetInstance().Events.Notice(String.Format("Packet factory for link of type '{0}' is already present, ignoring the second occurence", supported), e);
										}
									}
							}
					}
				}
				catch (FileNotFoundException e)
				{
					// Only a missing assembly file is rewrapped; other load failures propagate as
					// thrown.
					throw new InitializationException(String.Format("Extension file {0} cannot be found", node.Attributes["path"].InnerText), e);
				}
			}
		}

		/// <summary>
		/// If Nodes or Links repeats, the last direct child of that name is used; both must be
		/// present.
		/// </summary>
		private void CreateNetworkStructure(XmlNode networkNode)
		{
			// there must be two nodes - Link and Nodes
			XmlNode nodesNode = null;
			XmlNode linksNode = null;
			for (XmlNode node = networkNode.FirstChild; node != null; node = node.NextSibling)
				if (node.Name == NodesXmlNodeName)
					nodesNode = node;
				else if (node.Name == LinksXmlNodeName)
					linksNode = node;
			if (nodesNode == null || linksNode == null)
				throw new InitializationException(String.Format("No {0} or {1} node under {2} in main configuration file", NodesXmlNodeName, LinksXmlNodeName, NetworkStructureXmlNodeName));

			// Links are built first because LoadNodeAdapter resolves each adapter's link by name
			// from the links table.
			CreateNetworkLinks(linksNode);
			CreateNetworkNodes(nodesNode);
		}

		private void CreateNetworkNodes(XmlNode nodesXml)
		{
			for (XmlNode node = nodesXml.FirstChild; node != null; node = node.NextSibling)
				if (node.Name == NodeXmlNodeName)
					CreateNetworkNode(node);
		}

		/// <summary>
		/// Per node: create by class, set the name, apply the config if present, register under the
		/// name, then load adapters, modules and applications in document order.
		/// </summary>
		private void CreateNetworkNode(XmlNode node)
		{
			XmlAttribute nodeConfigAttribute = node.Attributes["config"];
			XmlAttribute nameAttribute = node.Attributes["name"];
			XmlAttribute classAttribute = node.Attributes["class"];

			if (nameAttribute == null)
				throw new InitializationException(String.Format("Attribute 'name' not present in node '{0}'", node.Name));
			if (classAttribute == null)
				throw new InitializationException(String.Format("Attribute 'class' not present in node '{0}'", node.Name));

			Node nodeInstance = (Node)this.GetInstanceByName(classAttribute.InnerText, typeof(Node));
			nodeInstance.Name = nameAttribute.InnerText;
			// An empty config attribute is treated as absent.
			if (nodeConfigAttribute != null && nodeConfigAttribute.InnerText != String.Empty)
				nodeInstance.Configure(nodeConfigAttribute.InnerText);
			try
			{
				// Registration follows Configure, so a duplicate name is detected only after the
				// second node has been created and configured.
				nodes.Add(nameAttribute.InnerText, nodeInstance);
			}
			catch (ArgumentException e)
			{
				throw new InitializationException(String.Format("Duplicate node name '{0}'", nameAttribute.InnerText), e);
			}

			for (XmlNode nodeItem = node.FirstChild; nodeItem != null; nodeItem = nodeItem.NextSibling)
			{
				if (nodeItem.Name == AdapterXmlNodeName)
					LoadNodeAdapter(nodeInstance, nodeItem);
				else if (nodeItem.Name == ModuleXmlNodeName)
					LoadNodeModule(nodeInstance, nodeItem);
                else if (nodeItem.Name == ApplicationXmlNodeName)
                    LoadNodeApplication(nodeInstance, nodeItem);
			}
		}

		private void LoadNodeAdapter(Node nodeInstance, XmlNode adapter)
		{
			XmlAttribute adapterConfigAttribute = adapter.Attributes["config"];
			XmlAttribute adapterNameAttribute = adapter.Attributes["name"];
			XmlAttribute adapterClassAttribute = adapter.Attributes["class"];
			XmlAttribute adapterLinkAttribute = adapter.Attributes["link"];

			if (adapterNameAttribute == null)
				throw new InitializationException(String.Format("Attribute 'name' not present in adapter at node '{0}'", nodeInstance.Name));
			if (adapterClassAttribute == null)
				throw new InitializationException(String.Format("Attribute 'class' not present in adapter '{0}' at node '{1}'", adapterNameAttribute.InnerText, nodeInstance.Name));

			// Requested as the Adapter base class, not the IAdapter interface, so only Adapter or
			// a subclass is accepted.
			IAdapter adapterInstance = (Adapter)this.GetInstanceByName(adapterClassAttribute.InnerText, typeof(Adapter));
			adapterInstance.Name = adapterNameAttribute.InnerText;
			if (adapterConfigAttribute != null && adapterConfigAttribute.InnerText != String.Empty)
				adapterInstance.Configure(adapterConfigAttribute.InnerText);

			Link linkInstance = null;
			if (adapterLinkAttribute != null && adapterLinkAttribute.InnerText != String.Empty)
			{
				linkInstance = (Link)links[adapterLinkAttribute.InnerText];

				if (linkInstance == null)
					throw new InitializationException(String.Format("Link '{0}' cannot be found", adapterLinkAttribute.InnerText));
			}

			// An adapter with no link attribute, or an empty one, is created and configured but
			// never added to the node or registered on a link.
			if (linkInstance != null)
			{
				// The node receives the adapter first, then the adapter gets its link, then the
				// link registers the adapter.
				nodeInstance.AddAdapter(adapterInstance);
				adapterInstance.Link = linkInstance;
				linkInstance.RegisterAdapter(adapterInstance);
			}
		}

		private void LoadNodeModule(Node nodeInstance, XmlNode module)
		{
			XmlAttribute classAttribute = module.Attributes["class"];
			if (classAttribute == null)
				throw new InitializationException(String.Format("Required attribute 'class' in '{0}' node is missing.", ModuleXmlNodeName));

			// IModule is an interface, so any class implementing it passes the type check.
			IModule moduleInstance = (IModule)this.GetInstanceByName(classAttribute.InnerText, typeof(IModule));

			XmlAttribute nameAttribute = module.Attributes["name"];
			if (nameAttribute != null)
				moduleInstance.Name = nameAttribute.InnerText;
			// Node is set before Configure runs, so Configure already sees it.
			moduleInstance.Node = nodeInstance;

            XmlAttribute configAttribute = module.Attributes["config"];
            // Unlike nodes, links and adapters, an empty config attribute is still passed to
            // Configure here.
            if (configAttribute != null)
                moduleInstance.Configure(configAttribute.InnerText);

			nodeInstance.AddModule(moduleInstance);
		}

		private void LoadNodeApplication(Node nodeInstance, XmlNode app)
		{
			XmlAttribute classAttribute = app.Attributes["class"];
			if (classAttribute == null)
				throw new InitializationException(String.Format("Required attribute 'class' in '{0}' node is missing.", ApplicationXmlNodeName));

			INodeApplication appInstance = (INodeApplication)this.GetInstanceByName(classAttribute.InnerText, typeof(INodeApplication));

			XmlAttribute nameAttribute = app.Attributes["name"];
			if (nameAttribute != null)
				appInstance.Name = nameAttribute.InnerText;

            // Bound to the node before Configure, as with modules; an empty config is likewise
            // passed on.
            appInstance.SetNode(nodeInstance);

            XmlAttribute configAttribute = app.Attributes["config"];
            if (configAttribute != null)
                appInstance.Configure(configAttribute.InnerText);

			nodeInstance.AddNodeApplication(appInstance);
		}

		/// <summary>
		/// Never returns null: an unknown class throws. A matching name with no parameterless
		/// constructor or the wrong base type throws at once instead of trying later assemblies.
		/// </summary>
		internal object GetInstanceByName(string className, Type objectType)
		{
			object instance;

			foreach (Assembly extAssembly in extensions) 
			{
				instance = GetInstanceByNameFromAssembly(className, objectType, extAssembly); 
				if (instance != null)
					return instance;
			}		

			throw new InitializationException(String.Format("Type {0} cannot be found in any extension assembly.", className));
		}

		private object GetInstanceByNameFromAssembly(string className, Type objectType, Assembly assembly)
		{
			object instance = null;
			
			// className has to be namespace-qualified; GetType matches case-sensitively and
			// returns null when the type is absent.
			Type type = assembly.GetType(className, false);
			if (type != null)
			{
				ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
					
				if (constructor == null)
					throw new InitializationException(String.Format("Type {0} in assembly {1} does not have default constructor", className, assembly.GetName()));

				// Accepted when the type equals objectType, derives from it, or implements it when
				// objectType is an interface. Example: with objectType Adapter a subclass passes
				// the second test; with IModule an implementing class passes the third. The
				// constructor check comes first, so a wrong type without one reports the
				// constructor error.
				if (type != objectType && !type.IsSubclassOf(objectType) &&
                    (!objectType.IsInterface || type.FindInterfaces(new TypeFilter(InterfaceFilter), objectType).Length == 0))
					throw new InitializationException(String.Format("Type {0} in assembly {1} should inherit from {2}", className, assembly.GetName(), objectType.FullName));
                
				// An exception thrown inside the constructor arrives wrapped in
				// TargetInvocationException.
				instance = constructor.Invoke(null);
			}

			return instance;
		}

        /// <summary>
        /// TypeFilter for FindInterfaces: keeps only the interface equal to the criteria type.
        /// </summary>
        private static bool InterfaceFilter(Type typeObj, Object criteriaObj)
        {
            if(typeObj.Equals(criteriaObj))
                return true;
            else 
                return false;
        }

		private void CreateNetworkLinks(XmlNode linksXml)
		{
			for(XmlNode link = linksXml.FirstChild; link != null; link = link.NextSibling)
				if (link.Name == LinkXmlNodeName)
					CreateNetworkLink(link);
		}

		/// <summary>
		/// class and name attributes are required; an empty config attribute is ignored.
		/// </summary>
		private void CreateNetworkLink(XmlNode link)
		{
			XmlAttribute classAttribute = link.Attributes["class"];
			if (classAttribute == null)
				throw new InitializationException("'class' attribute expected");

			XmlAttribute classConfigAttribute = link.Attributes["config"];

			
			XmlAttribute nameAttribute = link.Attributes["name"];
			if (nameAttribute == null)
				throw new InitializationException("'name' attribute expected");
			
			Link linkInstance = (Link)this.GetInstanceByName(classAttribute.InnerText, typeof(Link));
			linkInstance.Name = nameAttribute.InnerText;
			if (classConfigAttribute != null && classConfigAttribute.InnerText != String.Empty)
				linkInstance.Configure(classConfigAttribute.InnerText);
			
			links.Add(nameAttribute.InnerText, linkInstance);
		}

		public Packet CreatePacket(Packet.PacketGroup group, int packetType, byte[] data)
		{  return this.CreatePacket(group, packetType, data, 0, data.Length);  }

		/// <summary>
		/// Uses the rest of the buffer: 100 bytes at offset 20 gives a length of 80.
		/// </summary>
		public Packet CreatePacket(Packet.PacketGroup group, int packetType, byte[] data, int offset)
		{  return this.CreatePacket(group, packetType, data, offset, data.Length - offset);  }

		/// <summary>
		/// Looks up the factory by group, then by packet type; returns null both when none is
		/// registered and when the factory throws, the latter logged as an error.
		/// </summary>
		public Packet CreatePacket(Packet.PacketGroup group, int packetType, byte[] data, int offset, int len)
		{
			PacketFactory pf = (PacketFactory) this.packetFactories[(int) group][packetType];

			try
			{
				if (pf != null)
					return pf.CreatePacket(group, packetType, data, offset, len);
			}
			catch(Exception e)
			{
				GetInstance().Events.Error(String.Format("Packet factory {0} threw an exception while creating the packet", pf), e);
			}

			return null;
		}

		/// <summary>
		/// Builds a fresh array each call in Hashtable order, which is unspecified; changing the
		/// array does not touch the table.
		/// </summary>
		public IList Nodes
		{
			get 
			{ 
				Node[] nodeArray = new Node[nodes.Count];
				
				int i = 0;
				foreach (DictionaryEntry entry in nodes)
				{
					nodeArray[i] = (Node) entry.Value;
					i++;
				}

				return nodeArray;
			}
		}

		public Node GetNode(string name)
		{
			// Returns null for an unknown name.
			return (Node) nodes[name];
		}

		/// <summary>
		/// Does nothing for an unknown name or a state that already matches, so remote control
		/// hears only actual changes; EnableDisableLink works the same way.
		/// </summary>
		public void EnableDisableNode(string name, bool enable)
		{
			Node node = GetNode(name);
			if (node != null && node.Enabled != enable)
			{
				node.Enabled = enable;
				if (remoteControl != null)
					remoteControl.EnabledDisabled(BasicObjectKind.Node, name, enable);
			}
		}

		public void EnableDisableLink(string name, bool enable)
		{
			Link link = GetLink(name);
			if (link != null && link.Enabled != enable)
			{
				link.Enabled = enable;
				if (remoteControl != null)
					remoteControl.EnabledDisabled(BasicObjectKind.Link, name, enable);
			}
		}

		public IList Links
		{
			get 
			{ 
				Link[] linkArray = new Link[links.Count];
				
				int i = 0;
				foreach (DictionaryEntry entry in links)
				{
					linkArray[i] = (Link) entry.Value;
					i++;
				}

				return linkArray;
			}
		}

		public Link GetLink(string name)
		{
			return (Link) links[name];
		}

		/// <summary>
		/// Returns null for any other kind, including _max and None.
		/// </summary>
		public IStructureObject GetItem(BasicObjectKind kind, string name)
		{
			switch (kind)
			{
				case BasicObjectKind.Node:
					return GetNode(name);
				case BasicObjectKind.Link:
					return GetLink(name);
				default:
					return null;
			}
		}

		public EventLog Events
		{
			get { return eventLog; }
		}

		public static SimulationTimer Timer
		{
			get { return timer; }
		}

		#region Start and stop

		public delegate void StartEventDelegate();
		
		public delegate void StopEventDelegate();

		/// <summary>
		/// Custom accessors lock the instance while combining or removing handlers; raising the
		/// event reads the field without that lock. The three events below follow the same pattern.
		/// </summary>
		public event StartEventDelegate StartEvent
		{
			add
			{
				lock(this) 
				{
					startDelegate = (StartEventDelegate) Delegate.Combine(startDelegate, value);
				}
			}
			remove 
			{
				lock(this) 
				{
					startDelegate = (StartEventDelegate) Delegate.Remove(startDelegate, value);
				}
			}
		}

		public event StopEventDelegate StopEvent 
		{
			add
			{
				lock(this) 
				{
					stopDelegate = (StopEventDelegate) Delegate.Combine(stopDelegate, value);
				}
			}
			remove 
			{
				lock(this) 
				{
					stopDelegate = (StopEventDelegate) Delegate.Remove(stopDelegate, value);
				}
			}
		}

		StartEventDelegate startDelegate;
		StopEventDelegate stopDelegate;

		/// <summary>
		/// Suspend reuses the start delegate shape and Resume the stop shape; all are
		/// parameterless.
		/// </summary>
		public event StartEventDelegate SuspendEvent 
		{
			add
			{
				lock(this) 
				{
					suspendDelegate = (StartEventDelegate) Delegate.Combine(suspendDelegate, value);
				}
			}
			remove 
			{
				lock(this) 
				{
					suspendDelegate = (StartEventDelegate) Delegate.Remove(suspendDelegate, value);
				}
			}
		}

		public event StopEventDelegate ResumeEvent 
		{
			add
			{
				lock(this) 
				{
					resumeDelegate = (StopEventDelegate) Delegate.Combine(resumeDelegate, value);
				}
			}
			remove 
			{
				lock(this) 
				{
					resumeDelegate = (StopEventDelegate) Delegate.Remove(resumeDelegate, value);
				}
			}
		}

		StartEventDelegate suspendDelegate;
		StopEventDelegate resumeDelegate;

		/// <summary>
		/// Channels are registered before services are published and handlers run; running becomes
		/// true only after every start handler returns, so a throwing handler leaves it false.
		/// </summary>
		public void Start()
		{
			InitializeChannels();

			// The remote sockets service is published once whether TCP, shared memory or both are
			// enabled.
			if (UseRemoteSocketsTcp || UseRemoteSocketsShm)
				StartRemoteSocket();

			if (UseRemoteControl)
				StartRemoteControl();
			
			if (startDelegate != null)
				startDelegate();

			running = true;
		}

		public void Stop()
		{
			// a paused simulator is resumed first: under Mono aborting a suspended worker crashes the runtime
			Resume();
			running = false;
            
			// Stop handlers run while services and channels are still up; teardown then follows
			// the reverse of Start's order.
			if (stopDelegate != null)
				stopDelegate();

	        if (UseRemoteControl)
				StopRemoteControl();

			if (UseRemoteSocketsTcp || UseRemoteSocketsShm)
				StopRemoteSocket();
			
            ManagedThreadPool.Reset();

			ShutdownChannels();
		}

		/// <summary>
		/// Ignored unless running; SuspendEvent handlers run after the thread pool is paused.
		/// </summary>
		public void Pause()
		{
			if (!running)
				return;

			running = false;

			ManagedThreadPool.Pause();

			if (suspendDelegate != null)
				suspendDelegate();
		}

		/// <summary>
		/// Ignored while running; reverses Pause with handlers first, then the pool, then the flag.
		/// Stop calls it, so stopping a never-started simulator also fires ResumeEvent and resumes
		/// the pool.
		/// </summary>
		public void Resume()
		{
			if (running)
				return;
			
			if (resumeDelegate != null)
				resumeDelegate();

			ManagedThreadPool.Resume();

			running = true;
		}

		private void InitializeChannels()
		{
			// The TCP channel is registered only when its flag is set and listens on port 9001;
			// full type filtering lets the binary formatter pass object references and delegates.
			if (UseRemoteSocketsTcp)
			{
				BinaryServerFormatterSinkProvider serverProv = new BinaryServerFormatterSinkProvider();
				serverProv.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
                
				IDictionary dictionary = new ListDictionary();
				dictionary.Add("port", 9001);
				remoteSocketsTcpChannel = new TcpChannel(dictionary, new BinaryClientFormatterSinkProvider(), serverProv);
				ChannelServices.RegisterChannel(remoteSocketsTcpChannel);
			}

			// The shared-memory channel is registered on every Start, whatever UseRemoteSocketsShm
			// says.
			BinaryServerFormatterSinkProvider shmServerProv = new BinaryServerFormatterSinkProvider();
			shmServerProv.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
			IDictionary shmDictionary = new ListDictionary();
			shmDictionary.Add("name", "SimulatorShmChannel");
			shmDictionary.Add("section", "NetSimServer");
			remoteSocketsShmChannel = new ShmChannel(shmDictionary, new BinaryClientFormatterSinkProvider(), shmServerProv);
			ChannelServices.RegisterChannel(remoteSocketsShmChannel);
		}

		/// <summary>
		/// Clears both fields after unregistering, so a later Start registers fresh channels.
		/// </summary>
		private void ShutdownChannels()
		{
			if (remoteSocketsTcpChannel != null)
				ChannelServices.UnregisterChannel(remoteSocketsTcpChannel);

			if (remoteSocketsShmChannel != null)
				ChannelServices.UnregisterChannel(remoteSocketsShmChannel);

			remoteSocketsTcpChannel = null;
			remoteSocketsShmChannel = null;
		}

		/// <summary>
		/// Publishes RemoteSocketsManager as a remoting singleton and keeps a separately
		/// constructed instance for StopRemoteSocket; only a SocketException is caught and logged.
		/// </summary>
		private void StartRemoteSocket()
		{
			try
			{
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteSocketsManager), RemoteSocketsManagerObjectName, WellKnownObjectMode.Singleton);
				remoteSocketsManager = new RemoteSocketsManager();
			}
			catch (System.Net.Sockets.SocketException e)
			{
				GetInstance().Events.Error(String.Format("Unable to start remote sockets: {0}", e.Message));
			}
		}

		private void StopRemoteSocket()
		{
			if (remoteSocketsManager != null)
				RemotingServices.Disconnect(remoteSocketsManager);
		}

		/// <summary>
		/// Unlike remote sockets, a failure while publishing here is not caught.
		/// </summary>
		private void StartRemoteControl()
		{
			System.Diagnostics.Debug.WriteLineIf(Verbose, "Starting remote control.");
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteControl), RemoteControlObjectName, WellKnownObjectMode.Singleton);
			remoteControl = new RemoteControl();
		}

		private void StopRemoteControl()
		{
			System.Diagnostics.Debug.WriteLineIf(Verbose, "Stopping remote control.");
			// Disconnect is skipped when no instance was ever created; StopRemoteSocket applies
			// the same check.
			if (remoteControl != null)
				RemotingServices.Disconnect(remoteControl);
		}

        #endregion
	}
}
