using System;
using System.Collections;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

namespace NetSim.Gui
{
	/// <summary>
	/// Gathers all Gui settings stored in XML file (ConfigFile).
	/// </summary>
	public class GeneralData : XmlData
	{
		/// <summary>
		/// Defaults to the current directory. It is replaced only by a RootDirectory entry that
		/// names an existing directory.
		/// </summary>
		private string rootDirectory;
		/// <summary>
		/// Gets the root directory where the main Gui directory with templates and configurations resides.
		/// </summary>
		public string RootDirectory {get {return rootDirectory;}}

		private string externalEditor;
		/// <summary>
		/// Gets the filename of the program used for editing source files.
		/// </summary>
		public string ExternalEditor {get {return externalEditor;}}

		private string simulatorPath;
		/// <summary>
		/// Gets the filename (with path) to the NetSimCore.dll which is loaded as a network simulator (creates network configurations).
		/// </summary>
		public string SimulatorPath {get {return simulatorPath;}}

		private ArrayList predefinedNodes = new ArrayList();
		/// <summary>
		/// Gets IList with predefined network nodes.
		/// </summary>
		public IList PredefinedNodes {get {return predefinedNodes;}}

		private ArrayList predefinedLinks = new ArrayList();
		/// <summary>
		/// Gets IList of predefined network links.
		/// </summary>
		public IList PredefinedLinks {get {return predefinedLinks;}}

		private ArrayList predefinedAdapters = new ArrayList();
		/// <summary>
		/// Gets IList of predefined network adapters.
		/// </summary>
		public IList PredefinedAdapters {get {return predefinedAdapters;}}

		private ArrayList predefinedModules = new ArrayList();
		/// <summary>
		/// Gets IList of predefined network modules.
		/// </summary>
		public IList PredefinedModules {get {return predefinedModules;}}

		private ArrayList predefinedApplications = new ArrayList();
		/// <summary>
		/// Gets IList of predefined network applications.
		/// </summary>
		public IList PredefinedApplications {get {return predefinedApplications;}}

		/// <summary>
		/// Constructor of GeneralData; sets the root directory to the current directory.
		/// </summary>
		public GeneralData()
		{
			// Any relative RootDirectory entry read later is resolved against this same current
			// directory by Path.GetFullPath.
			rootDirectory = Directory.GetCurrentDirectory();
		}

		/// <summary>
		/// Initialize the class using data from a configuration file.
		/// </summary>
		/// <param name="configFile">Name (with path) of the main configuration file.</param>
		public void Initialize(string configFile)
		{
			Load(configFile);
		}

		/// <summary>
		/// Loads the the original program settings from the Main configuration file.
		/// </summary>
		/// <param name="document">The XmlDocument from which the settings should be read.</param>
		public override void LoadDocument(XmlDocument document)
		{
			// iterate thru all direct childs
			for(XmlNode childNode = document.DocumentElement.FirstChild; childNode != null; childNode = childNode.NextSibling)
			{
				// Children are processed in document order. ExternalEditor and Simulator are
				// resolved against rootDirectory as it stands when they are read, so a
				// RootDirectory entry must come before them to take effect.
				switch(childNode.Name)
				{
					case "PredefinedObjects":
						// Template directories and icons are checked relative to the current
						// directory, not RootDirectory.
						LoadPredefinedObjects(childNode);
						break;

					case "RootDirectory":
						// An invalid or missing root directory is only logged, and the previous
						// value is kept.
						try
						{
							// A relative path is resolved against the current directory, not the
							// configuration file's folder.
							string rootPath = Path.GetFullPath(childNode.InnerText);
							if (!Directory.Exists(rootPath)) throw new DataProcessingException(string.Format("Directory {0} doesn't exist.", rootPath));
							rootDirectory = rootPath;
						}
						catch (Exception e)
						{
							Console.WriteLine("Cannot set root directory: {0}", e.Message);
						}
						break;

					case "ExternalEditor":
						string editorPath = childNode.InnerText;
						// If editorPath is absolute, Path.Combine returns it unchanged, so an
						// existing absolute path passes this first test. A name found only through
						// the search path is kept exactly as written.
						if (File.Exists(Path.Combine(rootDirectory, editorPath)))
							editorPath = Path.Combine(rootDirectory, editorPath);
						else if (!FileSystem.IsFileInPath(editorPath))
						{
							// A missing editor is not fatal; the value falls back to notepad.exe.
							Console.WriteLine("Cannot find external editor '{0}'. Defaults to notepad.exe.", editorPath);
							editorPath = "notepad.exe";
						}

						externalEditor = editorPath;
						break;

					// Unlike the editor, a missing simulator is fatal. The exception leaves
					// LoadDocument, so later child nodes are never read, and template lists may
					// already be partly filled.
					case "Simulator":
						string path = childNode.InnerText;
						if (File.Exists(Path.Combine(rootDirectory, path)))
							path = Path.Combine(rootDirectory, path);
						else if (!FileSystem.IsFileInPath(path))
							throw new DataProcessingException(string.Format("Cannot find the simulator '{0}'.", path));
						// Holds either the rootDirectory-based path or the bare name found in the
						// search path.
						simulatorPath = path;
						break;

					// XML comments are skipped silently; only other unknown nodes are logged.
					case "#comment":
						break;

					default:
						// Unknown entries are logged and ignored, so a misspelled element name
						// silently leaves its setting at the default.
						Console.WriteLine("Unknown node '{0}' in main configuration file.", childNode.Name);
						break;
				}
			}
		}

		/// <summary>
		/// Dispatches each template group to its loader. Groups may repeat, and each occurrence
		/// appends to the same list.
		/// </summary>
		private void LoadPredefinedObjects(XmlNode objectsNode)
		{
			// iterate thru all direct childs
			for(XmlNode childNode = objectsNode.FirstChild; childNode != null; childNode = childNode.NextSibling)
			{
				switch(childNode.Name)
				{
					case "Nodes":
						LoadPredefinedNodes(childNode);
						break;

					case "Links":
						LoadPredefinedLinks(childNode);
						break;

					case "Adapters":
						LoadPredefinedAdapters(childNode);
						break;

					case "Modules":
						LoadPredefinedModules(childNode);
						break;

					case "Applications":
						LoadPredefinedApplications(childNode);
						break;

					default:
						Console.WriteLine("Unexpected node '{0}' in '{1}'.", childNode.Name, objectsNode.Name);
						break;
				}
			}
		}

		private void LoadPredefinedNodes(XmlNode nodesNode)
		{
			// iterate thru all direct childs
			for(XmlNode childNode = nodesNode.FirstChild; childNode != null; childNode = childNode.NextSibling)
			{
				// A template that fails validation is logged and skipped, so one broken template
				// never stops the others from loading.
				if (childNode.Name == "Node")
					try {predefinedNodes.Add(new PredefinedNode(childNode));}
					catch (Exception e)
					{
						// The caption is read again here because the failure may itself be a
						// missing caption attribute.
						XmlAttribute caption = childNode.Attributes["caption"];
						string captionString = caption != null ? caption.InnerText : "<missing caption>";
						Console.WriteLine("Error loading predefined node '{0}': {1}.", captionString, e.Message);
					}
				else
					Console.WriteLine("Unexpected node '{0}' in '{1}'.", childNode.Name, nodesNode.Name);
			}
		}

		private void LoadPredefinedLinks(XmlNode linksNode)
		{
			// iterate thru all direct childs
			for(XmlNode childNode = linksNode.FirstChild; childNode != null; childNode = childNode.NextSibling)
			{
				// Same rule as for nodes: a bad link template is logged and skipped.
				if (childNode.Name == "Link")
					try {predefinedLinks.Add( new PredefinedLink(childNode));}
					catch (Exception e)
					{
						XmlAttribute caption = childNode.Attributes["caption"];
						string captionString = caption != null ? caption.InnerText : "<missing caption>";
						Console.WriteLine("Error loading predefined link '{0}': {1}.", captionString, e.Message);
					}
				else
					Console.WriteLine("Unexpected node '{0}' in '{1}'.", childNode.Name, linksNode.Name);
			}
		}

		private void LoadPredefinedAdapters(XmlNode adaptersNode)
		{
			// iterate thru all direct childs
			for(XmlNode childNode = adaptersNode.FirstChild; childNode != null; childNode = childNode.NextSibling)
			{
				// Same rule as for nodes: a bad adapter template is logged and skipped.
				if (childNode.Name == "Adapter")
					try {predefinedAdapters.Add(new PredefinedAdapter(childNode));}
					catch (Exception e)
					{
						XmlAttribute caption = childNode.Attributes["caption"];
						string captionString = caption != null ? caption.InnerText : "<missing caption>";
						Console.WriteLine("Error loading predefined adapter '{0}': {1}.", captionString, e.Message);
					}
				else
					Console.WriteLine("Unexpected node '{0}' in '{1}'.", childNode.Name, adaptersNode.Name);
			}
		}

		private void LoadPredefinedModules(XmlNode modulesNode)
		{
			// iterate thru all direct childs
			for (XmlNode moduleNode = modulesNode.FirstChild; moduleNode != null; moduleNode = moduleNode.NextSibling)
			{
				// Same rule as for nodes: a bad module template is logged and skipped.
				if (moduleNode.Name == "Module")
					try {predefinedModules.Add(new PredefinedModule(moduleNode));}
					catch (Exception e)
					{
						XmlAttribute caption = moduleNode.Attributes["caption"];
						string captionString = caption != null ? caption.InnerText : "<missing caption>";
						Console.WriteLine("Error loading predefined module '{0}': {1}.", captionString, e.Message);
					}
				else
					Console.WriteLine("Unexpected node '{0}' in '{1}'.", moduleNode.Name, modulesNode.Name);
			}
		}

		private void LoadPredefinedApplications(XmlNode appNode)
		{
			// iterate thru all direct childs
			for (XmlNode appChildNode = appNode.FirstChild; appChildNode != null; appChildNode = appChildNode.NextSibling)
			{
				// Same rule as for nodes: a bad application template is logged and skipped.
				if (appChildNode.Name == "Application")
					try {predefinedApplications.Add(new PredefinedApplication(appChildNode));}
					catch (Exception e)
					{
						XmlAttribute caption = appChildNode.Attributes["caption"];
						string captionString = caption != null ? caption.InnerText : "<missing caption>";
						Console.WriteLine("Error loading predefined application '{0}': {1}.", captionString, e.Message);
					}
				else
					Console.WriteLine("Unexpected node '{0}' in '{1}'.", appChildNode.Name, appNode.Name);
			}
		}

		/// <summary>
		/// Saving of the GeneralData is not supported.
		/// </summary>
		/// <param name="document">The XmlDocument encapsulating the GeneralData values.</param>
		public override void SaveDocument(out XmlDocument document)
		{
			// Save() on this class therefore always throws, before any file is opened.
			throw new NotImplementedException("Saving changes from the Gui is not implemented (in fact it is not needed, because not project-specific values cannot be changed).");
		}
	}

	/// <summary>
	/// An object template (or prototype) stored in ..\Templates and made available to users while inserting them into the network.
	/// </summary>
	public abstract class PredefinedObject
	{
		/// <summary>
		/// Static members of the PredefinedObject class.
		/// </summary>
		public class ObjInfo
		{
			/// <summary>
			/// Relative path (starting from the RootDirectory) to base directory.
			/// </summary>
			public virtual string Path {get {return "Templates";}}
			/// <summary>
			/// Name of configuration file.
			/// </summary>
			public virtual string ConfigFileName {get {return "Config.xml";}}
			/// <summary>
			/// Name of the directory with icon images (relative to the directory with icon).
			/// </summary>
			public virtual string IconsPath {get {return "Icons";}}
			/// <summary>
			/// Default DisplayElement color.
			/// </summary>
			public virtual Color DefaultColor {get {return Color.Transparent;}}
			/// <summary>
			/// Name of the subdirectory in the target project to which the element should be copied (relative).
			/// Has format that is acceptable to string.Format() method.
			/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
			/// this is the name of replacement parameter.
			/// Xml parent element from the file should be added to the target element added during project creation.
			/// </summary>
			public virtual string TargetProjectDir {get {throw new InvalidOperationException();}}
			/// <summary>
			/// Names of Xml nodes (in Config.xml) under are object specified (relative to the root node).
			/// All nodes are added if they don't exist during element processing.
			/// </summary>
			public virtual string[] ParentXmlNodes {get {throw new InvalidOperationException();}}
			/// <summary>
			/// Xml nodes name for the specified element.
			/// </summary>
			public virtual string XmlNodeName {get {throw new InvalidOperationException();}}
		}

		/// <summary>
		/// Initializes the object using the data from Xml configuration file.
		/// </summary>
		/// <param name="node">The Xml configuration file loaded into Xml document (not the document node, but the child direct representing the DisplayElement).</param>
		protected PredefinedObject(XmlNode node)
		{
			// check caption attribute
			if (node.Attributes[captionAttrName] == null) throw new DataProcessingException(string.Format("Missing required XML attribute '{0}'.", captionAttrName));
			// The caption, description, icon and directory attributes are all required, while
			// color is optional.
			if (node.Attributes[descAttrName] == null) throw new DataProcessingException(string.Format("Missing required XML attribute '{0}'.", descAttrName));
			if (node.Attributes[iconAttrName] == null) throw new DataProcessingException(string.Format("Missing required XML attribute '{0}'.", iconAttrName));
			if (node.Attributes[dirAttrName] == null) throw new DataProcessingException(string.Format("Missing required XML attribute '{0}'.", dirAttrName));

			caption = node.Attributes[captionAttrName].InnerText;
			description = node.Attributes[descAttrName].InnerText;
			icon = node.Attributes[iconAttrName].InnerText;
			directory = node.Attributes[dirAttrName].InnerText;
			// Color.Empty means no color was given. Color text that fails to parse also leaves it
			// Empty, without any error.
			color = Color.Empty;

			Color nodeColor;
			if (node.Attributes[colorAttrName] != null 
				&& DisplayElement.ParseColor(node.Attributes[colorAttrName].InnerText, out nodeColor))
				color = nodeColor;

			// An empty icon attribute means there is no icon, and iconIndex stays 0.
			if (Icon != string.Empty)
			{
				// check icon image
				string iconFile = System.IO.Path.Combine(IconsPath, Icon);
				// The icon is looked up under IconsPath, relative to the current directory. It is
				// registered with the main form only after the file is known to exist.
				if (!File.Exists(iconFile)) throw new DataProcessingException(string.Format("Icon file '{0}' not found.", Icon));

				// add icon into the main form images
				MainForm.Instance.GetImage(iconFile, out iconIndex);
			}

			// check directory attribute
			string combinedDir = System.IO.Path.Combine(this.Path, Directory);
			if (!System.IO.Directory.Exists(combinedDir)) 
				throw new DataProcessingException(string.Format("Directory '{0}' doesn't exist.", combinedDir));

			// check config file		
			string combinedConfigFile = System.IO.Path.Combine(combinedDir, ConfigFileName);
			if (!File.Exists(combinedConfigFile)) 
				throw new DataProcessingException(string.Format("File '{0}' is missing.", combinedConfigFile));
			// configFile is set only after every check passes. Any failure throws out of the
			// constructor, so a half-built template never reaches the lists.
			this.configFile = combinedConfigFile;
		}

		/// <summary>
		/// Info structure holding basic information about a BasicObject (identified by BasicObjKind).
		/// </summary>
		/// <param name="kind">The BasicObjectKind of the real object.</param>
		/// <returns>ObjectInfo structure of the respective object.</returns>
		public static ObjInfo GetObjInfo(NetSim.Core.BasicObjectKind kind)
		{
			// GetObjInfo maps a kind to the static info of the matching template class.
			switch (kind)
			{
				case NetSim.Core.BasicObjectKind.Node: return PredefinedNode.Info;
				case NetSim.Core.BasicObjectKind.Link: return PredefinedLink.Info;
				default:
					// Debug.Fail only signals in debug builds. In release builds an unhandled kind
					// returns null, and callers must expect that.
					System.Diagnostics.Debug.Fail("Invalid kind value");
					return null;
			}
		}

		/// <summary>
		/// Info structure holding basic information about a NodeItem (identified by NodeItemKind).
		/// </summary>
		/// <param name="kind">The NodeItemKind of the real object.</param>
		/// <returns>ObjectInfo structure of the respective object.</returns>
		public static ObjInfo GetObjInfo(NetSim.Core.NodeItemKind kind)
		{
			// Adapters, modules and applications are node items, not basic objects, so they are
			// mapped by this overload.
			switch (kind)
			{
				case NetSim.Core.NodeItemKind.Adapter: return PredefinedAdapter.Info;
				case NetSim.Core.NodeItemKind.Module: return PredefinedModule.Info;
				case NetSim.Core.NodeItemKind.Application: return PredefinedApplication.Info;
				default:
					System.Diagnostics.Debug.Fail("Invalid kind value");
					return null;
			}
		}

		/// <summary>
		/// Object information structure.
		/// </summary>
		public static ObjInfo Info = new ObjInfo();

		/// <summary>
		/// Name of the configuration file .
		/// </summary>
		public static readonly string ConfigFileName = PredefinedObject.Info.ConfigFileName;
		/// <summary>
		/// Path to the default directory with icons.
		/// </summary>
		public static readonly string IconsPath = Info.IconsPath;

		/// <summary>
		/// Kind of basic objects (nodes, links) described by the template.
		/// </summary>
		public virtual NetSim.Core.BasicObjectKind BasicObjKind {get {return NetSim.Core.BasicObjectKind.None;}}
		/// <summary>
		/// Kind of node items (adapters, modules, applications) described by the template.
		/// </summary>
		public virtual NetSim.Core.NodeItemKind NodeItemKind {get {return NetSim.Core.NodeItemKind.None;}}
		/// <summary>
		/// Relative path (starting from the RootDirectory) to the base directory of the templates.
		/// </summary>
		public virtual string Path {get {return Info.Path;}}
		/// <summary>
		/// Stays 0 when there is no icon. IconIndex then cannot be told apart from the first image
		/// in the table.
		/// </summary>
		private int iconIndex = 0;
		/// <summary>
		/// Name of the DisplayElement.
		/// </summary>
		public string Caption {get {return caption;}}
		/// <summary>
		/// Default description of the DisplayElement.
		/// </summary>
		public string Description {get {return description;}}
		/// <summary>
		/// Name of icon to be used as DisplayElement icon (empty if no icon exists).
		/// </summary>
		public string Icon {get {return icon;}}
		/// <summary>
		/// Corresponding index of the icon image in the global images table.
		/// </summary>
		public int IconIndex {get {return iconIndex;}}
		/// <summary>
		/// Name of the subdirectory in the template directory with the respective template.
		/// </summary>
		public string Directory {get {return directory;}}
		/// <summary>
		/// Name of the subdirectory in the target project to which the element should be copied.
		/// Has format that is acceptable to string.Format() method.
		/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
		/// this is the name of replacement parameter.
		/// Xml parent element from the file should be added to the target element added during project creation.
		/// </summary>
		public abstract string TargetProjectDir {get;}
		/// <summary>
		/// Color used to visually distinct different DisplayElement.
		/// </summary>
		public Color Color {get {return color;}}

		/// <summary>
		/// Xml nodes path (relative to the root node) for the specified element.
		/// All nodes are added if they don't exist during element processing.
		/// </summary>
		public abstract string[] ParentXmlNodes {get;}
		/// <summary>
		/// Xml nodes name for the specified element.
		/// </summary>
		public abstract string XmlNodeName {get;}
		/// <summary>
		/// Name of the subdirectory in the template directory with the respective template.
		/// </summary>
		protected string directory;
		/// <summary>
		/// Color used to visually distinct different DisplayElement.
		/// </summary>
		protected Color color;

		/// <summary>
		/// Name of the configuration file.
		/// </summary>
		protected string configFile;
		/// <summary>
		/// Name of the DisplayElement.
		/// </summary>
		protected string caption;
		/// <summary>
		/// Default description of the DisplayElement.
		/// </summary>
		protected string description;
		/// <summary>
		/// Name of icon to be used as NetSimNode icon.
		/// </summary>
		protected string icon;

		/// <summary>
		/// Gets the root Xml node loaded from the template configuration file.
		/// This node can be used to include the template information in any of the configuration files.
		/// </summary>
		/// <returns>XmlNode with the document element of the template configuration file.</returns>
		public XmlNode GetConfigNode()
		{
			// load the file
			XmlTextReader reader = new XmlTextReader(configFile);
			// With no resolver, external DTDs and entities referenced by the template are not
			// fetched.
			reader.XmlResolver = null;
			XmlDocument document = new XmlDocument();
			// Every call reads the file again and returns an element of a new document. To insert
			// it into another document, it must be imported first.
			try
			{
				document.Load(reader);
			}
			finally
			{
				reader.Close();
			}
			
			return document.DocumentElement;
		}
		/// <summary>
		/// Name of the Xml attribute holding the caption.
		/// </summary>
		protected const string captionAttrName = "caption";
		/// <summary>
		/// Name of the Xml attribute holding the description.
		/// </summary>
		protected const string descAttrName = "description";
		/// <summary>
		/// Name of the Xml attribute holding the icon name.
		/// </summary>
		protected const string iconAttrName = "icon";
		/// <summary>
		/// Name of the Xml attribute holding the template directory.
		/// </summary>
		protected const string dirAttrName = "directory";
		/// <summary>
		/// Name of the Xml attribute holding the color.
		/// </summary>
		protected const string colorAttrName = "color";
	}

	/// <summary>
	/// An object template (or prototype) stored in ..\Templates\Nodes ant made available to users while inserting objects into the network.
	/// </summary>
	public class PredefinedNode : PredefinedObject
	{
		/// <summary>
		/// Static members of the PredefinedNode class.
		/// </summary>
		public new class ObjInfo : PredefinedObject.ObjInfo 
		{
			/// <summary>
			/// Relative path (starting from the RootDirectory) to base directory.
			/// </summary>
			public override string Path {get {return System.IO.Path.Combine(base.Path, "Nodes");}}
			/// <summary>
			/// Name of the subdirectory in the target project to which the element should be copied (relative).
			/// Has format that is acceptable to string.Format() method.
			/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
			/// this is the name of replacement parameter.
			/// Xml parent element from the file should be added to the target element added during project creation.
			/// </summary>
			public override string TargetProjectDir {get {return "Nodes";}}
			/// <summary>
			/// Names of Xml nodes (in Config.xml) under are object specified (relative to the root node).
			/// All nodes are added if they don't exist during element processing.
			/// </summary>
			public override string[] ParentXmlNodes {get {return new string[]{"Network", "Nodes"};}}
			/// <summary>
			/// Xml nodes name for the specified element.
			/// </summary>
			public override string XmlNodeName {get {return "Node";}}
			/// <summary>
			/// Default DisplayElement color.
			/// </summary>
			public override Color DefaultColor {get {return Color.Transparent;}}
		}

		/// <summary>
		/// Kind of basic objects (nodes, links) described by the template.
		/// </summary>
		public override NetSim.Core.BasicObjectKind BasicObjKind {get {return NetSim.Core.BasicObjectKind.Node;}}
		/// <summary>
		/// Relative path (starting from the RootDirectory) to the base directory of the templates.
		/// </summary>
		public override string Path {get {return Info.Path;}}

		/// <summary>
		/// Name of the subdirectory in the target project to which the element should be copied.
		/// Has format that is acceptable to string.Format() method.
		/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
		/// this is the name of replacement parameter.
		/// Xml parent element from the file should be added to the target element added during project creation.
		/// </summary>
		public override string TargetProjectDir {get {return Info.TargetProjectDir;}}

		/// <summary>
		/// Xml nodes path (relative to the root node) for the specified element.
		/// All nodes are added if they don't exist during element processing.
		/// </summary>
		public override string[] ParentXmlNodes {get {return Info.ParentXmlNodes;}}
		/// <summary>
		/// Xml nodes name for the specified element.
		/// </summary>
		public override string XmlNodeName {get {return Info.XmlNodeName;}}

		/// <summary>
		/// Object information structure.
		/// </summary>
		public new static ObjInfo Info = new ObjInfo();

		/// <summary>
		/// Initializes the object using the data from Xml configuration file.
		/// </summary>
		/// <param name="xmlNode"></param>
		public PredefinedNode(XmlNode xmlNode) : base(xmlNode)
		{
		}
	}

	/// <summary>
	/// An object template (or prototype) stored in ..\Templates\Links and made available to users while inserting them into the network.
	/// </summary>
	public class PredefinedLink : PredefinedObject
	{
		/// <summary>
		/// Static members of the PredefinedLink class.
		/// </summary>
		public new class ObjInfo : PredefinedObject.ObjInfo  
		{
			/// <summary>
			/// Relative path (starting from the RootDirectory) to base directory.
			/// </summary>
			public override string Path {get {return System.IO.Path.Combine(base.Path, "Links");}}
			/// <summary>
			/// Name of the subdirectory in the target project to which the element should be copied (relative).
			/// Has format that is acceptable to string.Format() method.
			/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
			/// this is the name of replacement parameter.
			/// Xml parent element from the file should be added to the target element added during project creation.
			/// </summary>
			public override string TargetProjectDir {get {return "Links";}}
			/// <summary>
			/// Names of Xml nodes (in Config.xml) under are object specified (relative to the root node).
			/// All nodes are added if they don't exist during element processing.
			/// </summary>
			public override string[] ParentXmlNodes {get {return new string[]{"Network", "Links"};}}
			/// <summary>
			/// Xml nodes name for the specified element.
			/// </summary>
			public override string XmlNodeName {get {return "Link";}}
			/// <summary>
			/// Default DisplayElement color.
			/// </summary>
			public override Color DefaultColor {get {return Color.DarkBlue;}}
		}

		/// <summary>
		/// Kind of basic objects (nodes, links) described by the template.
		/// </summary>
		public override NetSim.Core.BasicObjectKind BasicObjKind {get {return NetSim.Core.BasicObjectKind.Link;}}
		/// <summary>
		/// Relative path (starting from the RootDirectory) to the base directory of the templates.
		/// </summary>
		public override string Path {get {return Info.Path;}}

		/// <summary>
		/// Name of the subdirectory in the target project to which the element should be copied.
		/// Has format that is acceptable to string.Format() method.
		/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
		/// this is the name of replacement parameter.
		/// Xml parent element from the file should be added to the target element added during project creation.
		/// </summary>
		public override string TargetProjectDir {get {return Info.TargetProjectDir;}}

		/// <summary>
		/// Xml nodes path (relative to the root node) for the specified element.
		/// All nodes are added if they don't exist during element processing.
		/// </summary>
		public override string[] ParentXmlNodes {get {return Info.ParentXmlNodes;}}
		/// <summary>
		/// Xml nodes name for the specified element.
		/// </summary>
		public override string XmlNodeName {get {return Info.XmlNodeName;}}

		/// <summary>
		/// Object information structure.
		/// </summary>
		public new static ObjInfo Info = new ObjInfo();

		/// <summary>
		/// Initializes the object using the data from Xml configuration file.
		/// </summary>
		/// <param name="xmlNode"></param>
		public PredefinedLink(XmlNode xmlNode) : base(xmlNode)
		{
		}
	}

	/// <summary>
	/// An object template (or prototype) stored in ..\Templates\Adapters and made available to users while inserting the adapter into nodes.
	/// </summary>
	public class PredefinedAdapter : PredefinedObject
	{
		/// <summary>
		/// Static members of the PredefinedAdapter class.
		/// </summary>
		public new class ObjInfo : PredefinedObject.ObjInfo
		{
			/// <summary>
			/// Relative path (starting from the RootDirectory) to base directory.
			/// </summary>
			public override string Path {get {return System.IO.Path.Combine(base.Path, "Adapters");}}
			/// <summary>
			/// Name of the subdirectory in the target project to which the element should be copied (relative).
			/// Has format that is acceptable to string.Format() method.
			/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
			/// this is the name of replacement parameter.
			/// Xml parent element from the file should be added to the target element added during project creation.
			/// </summary>
			public override string TargetProjectDir {get {return @"Nodes/{0}/Adapters";}}
			/// <summary>
			/// Names of Xml nodes (in Config.xml) under are object specified (relative to the root node).
			/// All nodes are added if they don't exist during element processing.
			/// </summary>
			public override string[] ParentXmlNodes {get {return new string[]{"Network", "Nodes", "Node"};}}
			/// <summary>
			/// Xml nodes name for the specified element.
			/// </summary>
			public override string XmlNodeName {get {return "Adapter";}}
			/// <summary>
			/// Default DisplayElement color.
			/// </summary>
			public override Color DefaultColor {get {return Color.Transparent;}}
		}

		/// <summary>
		/// Kind of node items (adapters, modules, applications) described by the template.
		/// </summary>
		public override NetSim.Core.NodeItemKind NodeItemKind {get {return NetSim.Core.NodeItemKind.Adapter;}}
		/// <summary>
		/// Relative path (starting from the RootDirectory) to the base directory of the templates.
		/// </summary>
		public override string Path {get {return Info.Path;}}

		/// <summary>
		/// Name of the subdirectory in the target project to which the element should be copied.
		/// Has format that is acceptable to string.Format() method.
		/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
		/// this is the name of replacement parameter.
		/// Xml parent element from the file should be added to the target element added during project creation.
		/// </summary>
		public override string TargetProjectDir {get {return Info.TargetProjectDir;}}

		/// <summary>
		/// Xml nodes path (relative to the root node) for the specified element.
		/// All nodes are added if they don't exist during element processing.
		/// </summary>
		public override string[] ParentXmlNodes {get {return Info.ParentXmlNodes;}}
		/// <summary>
		/// Xml nodes name for the specified element.
		/// </summary>
		public override string XmlNodeName {get {return Info.XmlNodeName;}}

		/// <summary>
		/// Object information structure.
		/// </summary>
		public new static ObjInfo Info = new ObjInfo();

		/// <summary>
		/// Initializes the object using the data from Xml configuration file.
		/// </summary>
		/// <param name="xmlNode"></param>
		public PredefinedAdapter(XmlNode xmlNode) : base(xmlNode)
		{
		}
	}

	/// <summary>
	/// An object template (or prototype) stored in ..\Templates\Modules and made available to users while inserting the module into nodes.
	/// </summary>
	public class PredefinedModule : PredefinedObject
	{
		/// <summary>
		/// Static members of the PredefinedModule class.
		/// </summary>
		public new class ObjInfo : PredefinedObject.ObjInfo  
		{
			/// <summary>
			/// Relative path (starting from the RootDirectory) to base directory.
			/// </summary>
			public override string Path {get {return System.IO.Path.Combine(base.Path, "Modules");}}
			/// <summary>
			/// Name of the subdirectory in the target project to which the element should be copied (relative).
			/// Has format that is acceptable to string.Format() method.
			/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
			/// this is the name of replacement parameter.
			/// Xml parent element from the file should be added to the target element added during project creation.
			/// </summary>
			public override string TargetProjectDir {get {return @"Nodes/{0}/Modules";}}
			/// <summary>
			/// Names of Xml nodes (in Config.xml) under are object specified (relative to the root node).
			/// All nodes are added if they don't exist during element processing.
			/// </summary>
			public override string[] ParentXmlNodes {get {return new string[]{"Network", "Nodes", "Node"};}}
			/// <summary>
			/// Xml nodes name for the specified element.
			/// </summary>
			public override string XmlNodeName {get {return "Module";}}
			/// <summary>
			/// Default DisplayElement color.
			/// </summary>
			public override Color DefaultColor {get {return Color.Transparent;}}
		}

		/// <summary>
		/// Kind of node items (adapters, modules, applications) described by the template.
		/// </summary>
		public override NetSim.Core.NodeItemKind NodeItemKind {get {return NetSim.Core.NodeItemKind.Module;}}
		/// <summary>
		/// Relative path (starting from the RootDirectory) to the base directory of the templates.
		/// </summary>
		public override string Path {get {return Info.Path;}}

		/// <summary>
		/// Name of the subdirectory in the target project to which the element should be copied.
		/// Has format that is acceptable to string.Format() method.
		/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
		/// this is the name of replacement parameter.
		/// Xml parent element from the file should be added to the target element added during project creation.
		/// </summary>
		public override string TargetProjectDir {get {return Info.TargetProjectDir;}}

		/// <summary>
		/// Xml nodes path (relative to the root node) for the specified element.
		/// All nodes are added if they don't exist during element processing.
		/// </summary>
		public override string[] ParentXmlNodes {get {return Info.ParentXmlNodes;}}
		/// <summary>
		/// Xml nodes name for the specified element.
		/// </summary>
		public override string XmlNodeName {get {return Info.XmlNodeName;}}

		/// <summary>
		/// Object information structure.
		/// </summary>
		public new static ObjInfo Info = new ObjInfo();

		/// <summary>
		/// Initializes the object using the data from Xml configuration file.
		/// </summary>
		/// <param name="xmlNode"></param>
		public PredefinedModule(XmlNode xmlNode) : base(xmlNode)
		{
		}
	}

	/// <summary>
	/// An object template (or prototype) stored in .\Templates\Applications and made available to users while inserting the application into nodes.
	/// </summary>
	public class PredefinedApplication : PredefinedObject
	{
		/// <summary>
		/// Static members of the PredefinedApplication class.
		/// </summary>
		public new class ObjInfo : PredefinedObject.ObjInfo     
		{
			/// <summary>
			/// Relative path (starting from the RootDirectory) to base directory.
			/// </summary>
			public override string Path {get {return System.IO.Path.Combine(base.Path, "Applications");}}
			/// <summary>
			/// Name of the subdirectory in the target project to which the element should be copied (relative).
			/// Has format that is acceptable to string.Format() method.
			/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
			/// this is the name of replacement parameter.
			/// Xml parent element from the file should be added to the target element added during project creation.
			/// </summary>
			public override string TargetProjectDir {get {return @"Nodes/{0}/Applications";}}
			/// <summary>
			/// Names of Xml nodes (in Config.xml) under are object specified (relative to the root node).
			/// All nodes are added if they don't exist during element processing.
			/// </summary>
			public override string[] ParentXmlNodes {get {return new string[]{"Network", "Nodes", "Node"};}}
			/// <summary>
			/// Xml nodes name for the specified element.
			/// </summary>
			public override string XmlNodeName {get {return "Application";}}
			/// <summary>
			/// Default DisplayElement color.
			/// </summary>
			public override Color DefaultColor {get {return Color.Transparent;}}
		}

		/// <summary>
		/// Kind of node items (adapters, modules, applications) described by the template.
		/// </summary>
		public override NetSim.Core.NodeItemKind NodeItemKind {get {return NetSim.Core.NodeItemKind.Application;}}
		/// <summary>
		/// Relative path (starting from the RootDirectory) to the base directory of the templates.
		/// </summary>
		public override string Path {get {return Info.Path;}}

		/// <summary>
		/// Name of the subdirectory in the target project to which the element should be copied.
		/// Has format that is acceptable to string.Format() method.
		/// If the specified element should has parent on the same level in network tree (eg. node can be already inserted in the project) 
		/// this is the name of replacement parameter.
		/// Xml parent element from the file should be added to the target element added during project creation.
		/// </summary>
		public override string TargetProjectDir {get {return Info.TargetProjectDir;}}

		/// <summary>
		/// Xml nodes path (relative to the root node) for the specified element.
		/// All nodes are added if they don't exist during element processing.
		/// </summary>
		public override string[] ParentXmlNodes {get {return Info.ParentXmlNodes;}}
		/// <summary>
		/// Xml nodes name for the specified element.
		/// </summary>
		public override string XmlNodeName {get {return Info.XmlNodeName;}}

		/// <summary>
		/// Object information structure.
		/// </summary>
		public new static ObjInfo Info = new ObjInfo();

		/// <summary>
		/// Initializes the object using the data from Xml configuration file.
		/// </summary>
		/// <param name="xmlNode"></param>
		public PredefinedApplication(XmlNode xmlNode) : base(xmlNode)
		{
		}
	}
}
