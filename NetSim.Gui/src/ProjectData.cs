using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using NetSim.Core;

namespace NetSim.Gui
{
	/// <summary>
	/// The open project. The project file is the simulator's own main configuration; the GUI data
	/// of its nodes and links (icon, position, color) is kept by GuiProjectData in a file of its
	/// own beside it. Each node and link has its folder in the project (Nodes/name, Links/name)
	/// and its config paths are relative to the project file.
	/// </summary>
	public class ProjectData : XmlData
	{
		public delegate void RepaintDelegate(DisplayElement de);

		/// <summary>
		/// Raised by RepaintAll for every node, so that its link lines are drawn.
		/// </summary>
		public event RepaintDelegate RepaintEvent;

		/// <summary>
		/// The GUI data file is the project file with this ending in place of its extension.
		/// </summary>
		public const string GuiFileExtension = ".gui";
		const string GuiRootNodeName = "NetSimGui";

		XmlDocument document;
		GuiProjectData guiData = new GuiProjectData();
		ArrayList[] elements = new ArrayList[(int)BasicObjectKind._max];
		bool modified = false;
		int zoom = 100;

		public ProjectData()
		{
			for (int i = 0; i < elements.Length; i++)
				elements[i] = new ArrayList();
		}

		/// <summary>
		/// Set by every change of the project file and by the GUI; cleared by Save.
		/// </summary>
		public bool Modified
		{
			get {return modified;}
			set {modified = value;}
		}

		/// <summary>
		/// Zoom in percent; DisplayElement scales by it.
		/// </summary>
		public int Zoom
		{
			get {return zoom;}
			set {zoom = value;}
		}

		string ProjectDirectory {get {return Path.GetDirectoryName(fileName);}}

		/// <summary>
		/// Fills in the project from its main configuration file and the GUI data beside it.
		/// An element the GUI data does not know yet is placed in a row of its own kind.
		/// </summary>
		public override void LoadDocument(XmlDocument document)
		{
			this.document = document;
			string guiFile = Path.ChangeExtension(fileName, GuiFileExtension);
			if (File.Exists(guiFile)) guiData.Load(guiFile);
			else
			{
				XmlDocument guiDocument = new XmlDocument();
				guiDocument.AppendChild(guiDocument.CreateElement(GuiRootNodeName));
				guiData.LoadDocument(guiDocument);
			}

			BasicObjectKind[] kinds = {BasicObjectKind.Link, BasicObjectKind.Node};
			foreach (BasicObjectKind kind in kinds)
			{
				PredefinedObject.ObjInfo info = PredefinedObject.GetObjInfo(kind);
				int placed = 0;
				for (XmlNode configNode = GetParentNode(info).FirstChild; configNode != null; configNode = configNode.NextSibling)
				{
					if (configNode.Name != info.XmlNodeName) continue;
					XmlAttribute name = configNode.Attributes["name"];
					XmlNode guiNode = guiData.GetBasicItem(kind, name.InnerText);
					if (guiNode == null)
						guiNode = guiData.AddBasicItem(kind, name.InnerText, null, new Point(20 + 100 * placed++, 20 + 120 * (int)kind), Color.Empty);
					elements[(int)kind].Add(DisplayElement.Create(kind, configNode, guiNode, this));
				}
			}

			document.NodeChanged += new XmlNodeChangedEventHandler(document_Changed);
			document.NodeInserted += new XmlNodeChangedEventHandler(document_Changed);
			document.NodeRemoved += new XmlNodeChangedEventHandler(document_Changed);
		}

		void document_Changed(object sender, XmlNodeChangedEventArgs e)
		{
			modified = true;
		}

		/// <summary>
		/// Returns the document containing project data.
		/// </summary>
		public override void SaveDocument(out XmlDocument document)
		{
			document = this.document;
		}

		/// <summary>
		/// Saves the project file and the GUI data beside it.
		/// </summary>
		public override void Save(string file)
		{
			foreach (ArrayList list in elements)
				foreach (DisplayElement de in list)
					de.Save();
			base.Save(file);
			guiData.Save(Path.ChangeExtension(file, GuiFileExtension));
			modified = false;
		}

		/// <summary>
		/// The Xml node under which elements of the kind stand (Network/Nodes or Network/Links).
		/// </summary>
		XmlNode GetParentNode(PredefinedObject.ObjInfo info)
		{
			XmlNode parent = document.DocumentElement;
			foreach (string nodeName in info.ParentXmlNodes)
				parent = XmlData.GetXmlNode(parent, nodeName, true);
			return parent;
		}

		#region Nodes and links

		public DisplayElement AddBasicItem(PredefinedNode node, Point location)
		{
			return AddBasicItem((PredefinedObject)node, location);
		}

		public DisplayElement AddBasicItem(PredefinedLink link, Point location)
		{
			return AddBasicItem((PredefinedObject)link, location);
		}

		/// <summary>
		/// Adds a node or a link made from the template under a name not used yet: the template's
		/// Config.xml root goes under Network/Nodes or Network/Links, the template's folder is
		/// copied to Nodes/name or Links/name, and the config paths in the imported Xml are made
		/// relative to the project.
		/// </summary>
		DisplayElement AddBasicItem(PredefinedObject template, Point location)
		{
			BasicObjectKind kind = template.BasicObjKind;
			XmlNode templateNode = template.GetConfigNode();
			ArrayList names = new ArrayList();
			foreach (DisplayElement de in elements[(int)kind])
				names.Add(de.Name);
			string name = UniqueName(templateNode, template, names, Path.Combine(ProjectDirectory, template.TargetProjectDir));

			XmlNode configNode = GetParentNode(PredefinedObject.GetObjInfo(kind)).AppendChild(document.ImportNode(templateNode, true));
			XmlData.GetXmlAttribute(configNode, "name", true).InnerText = name;
			string directory = Path.Combine(template.TargetProjectDir, name);
			FileSystem.CopyDirectory(TemplateDirectory(template), Path.Combine(ProjectDirectory, directory), true);
			PrefixConfigPaths(configNode, directory.Replace('\\', '/'));

			XmlNode guiNode = guiData.AddBasicItem(kind, name, template.Icon, location, template.Color);
			DisplayElement result = DisplayElement.Create(kind, configNode, guiNode, this);
			elements[(int)kind].Add(result);
			modified = true;
			return result;
		}

		/// <summary>
		/// Removes the node or link from the project with its folder.
		/// </summary>
		public void DeleteBasicItem(DisplayElement de)
		{
			string directory = Path.Combine(ProjectDirectory, Path.Combine(de.Config.ParentDirectory, de.Name));
			de.Delete();
			elements[(int)de.Config.Kind].Remove(de);
			if (Directory.Exists(directory)) Directory.Delete(directory, true);
			if (DisplayElement.LastSelected == de) DisplayElement.LastSelected = null;
			modified = true;
		}

		/// <summary>
		/// The DisplayElements of the kind.
		/// </summary>
		public IList GetObjectList(BasicObjectKind kind)
		{
			return elements[(int)kind];
		}

		/// <summary>
		/// Every node's adapters on link 'from' move to link 'to' (none when 'to' is empty).
		/// </summary>
		public void ReconnectNodes(string from, string to)
		{
			foreach (DisplayElement de in elements[(int)BasicObjectKind.Node])
				de.Reconnect(from, to);
		}

		#endregion	// Nodes and links

		#region Node items

		/// <summary>
		/// The folder of a node's adapter, module or application: Nodes/node/Kinds/name.
		/// </summary>
		internal string NodeItemDirectory(NodeConfig node, NodeItemKind kind, string name)
		{
			return Path.Combine(string.Format(PredefinedObject.GetObjInfo(kind).TargetProjectDir, node.Name), name);
		}

		public void RemoveNodeItem(NodeConfig node, NodeItemConfig item)
		{
			string directory = Path.Combine(ProjectDirectory, NodeItemDirectory(node, item.Kind, item.Name));
			node.RemoveNodeItem(item);
			if (Directory.Exists(directory)) Directory.Delete(directory, true);
		}

		/// <summary>
		/// Renames an adapter, module or application of the node, checked the way DisplayElement.Rename
		/// checks a node or link name; its folder is moved and its config paths follow.
		/// </summary>
		public void RenameNodeItem(NodeConfig node, NodeItemConfig item, string newName)
		{
			if (newName == string.Empty) throw new DataProcessingException("The name cannot be empty.");
			int badChar = newName.IndexOfAny(Path.InvalidPathChars);
			if (badChar >= 0) throw new DataProcessingException(string.Format("Name cannot contain '{0}' character.", newName[badChar]));
			badChar = newName.IndexOf(Path.DirectorySeparatorChar);
			if (badChar < 0) badChar = newName.IndexOf(Path.AltDirectorySeparatorChar);
			if (badChar >= 0) throw new DataProcessingException(string.Format("Name cannot contain directory separator: '{0}'.", newName[badChar]));
			if (newName == item.Name) return;
			if (node.GetItemNames(item.Kind).Contains(newName))
				throw new DataProcessingException(string.Format("The item with name '{0}' already exist.", newName));

			string oldDir = NodeItemDirectory(node, item.Kind, item.Name);
			string newDir = NodeItemDirectory(node, item.Kind, newName);
			if (Directory.Exists(Path.Combine(ProjectDirectory, oldDir)))
			{
				try
				{
					Directory.Move(Path.Combine(ProjectDirectory, oldDir), Path.Combine(ProjectDirectory, newDir));
				}
				catch (Exception xc)
				{
					throw new DataProcessingException(string.Format("Cannot rename directory {0} to {1}: {2}", oldDir, newDir, xc.Message), xc);
				}
				node.ChangePathInConfig(oldDir, newDir);
			}
			item.Name = newName;
		}

		#endregion	// Node items

		#region Display

		public void RepaintAll()
		{
			if (RepaintEvent == null) return;
			foreach (DisplayElement de in elements[(int)BasicObjectKind.Node])
				RepaintEvent(de);
		}

		/// <summary>
		/// Keeps every element inside the scrollable panel: the diagram is moved right or down
		/// where it reaches past the panel's left or top margin. With toCorner the diagram's
		/// top left corner is brought to the margin in any case.
		/// </summary>
		public void CheckPositionAllElements(bool toCorner)
		{
			Panel panel = MainForm.Instance.mainPanel;
			if (panel.Controls.Count == 0) return;
			int left = int.MaxValue, top = int.MaxValue;
			// the labels stand in the panel beside the elements and are counted too
			foreach (Control control in panel.Controls)
			{
				left = Math.Min(left, control.Left - panel.AutoScrollPosition.X);
				top = Math.Min(top, control.Top - panel.AutoScrollPosition.Y);
			}
			int moveX = 0, moveY = 0;
			if (toCorner || left < panel.AutoScrollMargin.Width) moveX = panel.AutoScrollMargin.Width - left;
			if (toCorner || top < panel.AutoScrollMargin.Height) moveY = panel.AutoScrollMargin.Height - top;
			if (moveX == 0 && moveY == 0) return;
			foreach (ArrayList list in elements)
				foreach (DisplayElement de in list)
					de.MoveXY(moveX, moveY);
		}

		/// <summary>
		/// Every element is enabled again. Called from the thread that waits for the simulator.
		/// </summary>
		public void SimulatorStopped()
		{
			if (MainForm.Instance.InvokeRequired)
				MainForm.Instance.BeginInvoke(new MethodInvoker(EnableAll));
			else EnableAll();
		}

		void EnableAll()
		{
			foreach (ArrayList list in elements)
				foreach (DisplayElement de in list)
					de.Enabled = true;
		}

		#endregion	// Display

		#region Templates

		/// <summary>
		/// The template's folder under the root directory.
		/// </summary>
		internal static string TemplateDirectory(PredefinedObject template)
		{
			return Path.Combine(MainForm.Instance.generalData.RootDirectory, Path.Combine(template.Path, template.Directory));
		}

		/// <summary>
		/// A name for a new element or item: the name the template's Config.xml gives (its folder
		/// name if none), with a number added while an element of that name or a folder of that name
		/// in 'directory' exists.
		/// </summary>
		internal static string UniqueName(XmlNode templateNode, PredefinedObject template, IList names, string directory)
		{
			XmlAttribute nameAttr = templateNode.Attributes["name"];
			string baseName = nameAttr != null && nameAttr.InnerText != string.Empty ? nameAttr.InnerText : template.Directory;
			for (int i = 0; ; i++)
			{
				string name = i == 0 ? baseName : baseName + i.ToString();
				if (!names.Contains(name) && !Directory.Exists(Path.Combine(directory, name))) return name;
			}
		}

		/// <summary>
		/// Config paths in the template are relative to its folder; in the project they are
		/// relative to the project file.
		/// </summary>
		static void PrefixConfigPaths(XmlNode node, string directory)
		{
			XmlAttribute configAttr = node.Attributes == null ? null : node.Attributes["config"];
			if (configAttr != null && configAttr.InnerText != string.Empty)
				configAttr.InnerText = directory + "/" + configAttr.InnerText.Replace('\\', '/');
			for (XmlNode child = node.FirstChild; child != null; child = child.NextSibling)
				PrefixConfigPaths(child, directory);
		}

		#endregion	// Templates
	}
}
