using System.Xml;
using System.Drawing;
using System.Security;

namespace NetSim.Gui
{
	/// <summary>
	/// Stores all information about the network configuration.
	/// </summary>
	public class GuiProjectData : XmlData
	{
		/// <summary>
		/// This is null until Load has run, so AddBasicItem and GetBasicItem throw
		/// NullReferenceException before then.
		/// </summary>
		XmlDocument document;
		private static string[] XmlNodeNames;
		private static string[] XmlNodeParentNames;
		readonly Point DefaultLocation = Point.Empty;
		const string DefaultIcon = "default.gif";

		static GuiProjectData()
		{
			// The arrays are indexed by the enum value cast to int, so Node and Link must have the
			// values 0 and 1. Any other kind throws IndexOutOfRangeException in AddBasicItem and
			// GetBasicItem.
			XmlNodeNames = new string[(int)NetSim.Core.BasicObjectKind._max];
			XmlNodeParentNames = new string[(int)NetSim.Core.BasicObjectKind._max];

			XmlNodeNames[(int)NetSim.Core.BasicObjectKind.Node] = "Node";
			XmlNodeParentNames[(int)NetSim.Core.BasicObjectKind.Node] = "Nodes";

			XmlNodeNames[(int)NetSim.Core.BasicObjectKind.Link] = "Link";
			XmlNodeParentNames[(int)NetSim.Core.BasicObjectKind.Link] = "Links";
		}

		/// <summary>
		/// Fills in the internal members based on the project main configuration file.
		/// </summary>
		/// <param name="document">The project main configuration file loaded in Xml document.</param>
		public override void LoadDocument(XmlDocument document)
		{
			this.document = document;
		}

		/// <summary>
		/// Returns the document containing project data.
		/// </summary>
		/// <param name="document"></param>
		public override void SaveDocument(out XmlDocument document)
		{
			document = this.document;
		}

		/// <summary>
		/// Adds new Link or Node into the document.
		/// </summary>
		/// <param name="kind">A kind of added object.</param>
		/// <param name="name">The name of the object.</param>
		/// <param name="icon">The icon associated with the object.</param>
		/// <param name="point">The object location in the network view.</param>
		/// <param name="color"></param>
		/// <returns>An XmlNode which represent the added object.</returns>
		public XmlNode AddBasicItem(NetSim.Core.BasicObjectKind kind, string name, string icon, Point point, Color color)
		{
			// A null or empty icon falls back to default.gif.
			if (icon == null || icon == string.Empty) icon = DefaultIcon;
			if (point == Point.Empty) point = DefaultLocation;

			string colorAttribute = string.Empty;
			// The color is written as hex ARGB. For example, opaque red gives ToArgb() = -65536,
			// written as "ffff0000". Color.Empty writes no color attribute.
			if (color != Color.Empty) 
				colorAttribute = string.Format("color=\"{0}\" ", color.ToArgb().ToString("x"));

			// The Nodes or Links container is created under the root element if it is missing.
			XmlNode nodes = XmlData.GetXmlNode(document.DocumentElement, XmlNodeParentNames[(int)kind], true);
			XmlDocumentFragment tmpNode = nodes.OwnerDocument.CreateDocumentFragment();
			// name and icon are escaped for the markup, so quotes, ampersands and angle brackets
			// read back as they were. There is no duplicate
			// check: adding the same name twice creates two elements, and GetBasicItem returns the
			// first. A point (10, 20) is written as x="10" y="20".
			tmpNode.InnerXml = string.Format("<{5} name=\"{0}\" icon=\"{1}\" x=\"{2}\" y=\"{3}\" {4}/>", SecurityElement.Escape(name), SecurityElement.Escape(icon), point.X, point.Y, colorAttribute, XmlNodeNames[(int)kind]);

			return nodes.AppendChild(tmpNode.FirstChild);
		}

		/// <summary>
		/// Returns the requested node item.
		/// </summary>
		/// <param name="kind">A kind of included object.</param>
		/// <param name="name">The name of the object.</param>
		/// <returns>An XmlNode.</returns>
		public XmlNode GetBasicItem(NetSim.Core.BasicObjectKind kind, string name)
		{
			// Passing true creates the container if it is missing, so even a lookup that finds
			// nothing can change the document.
			XmlNode appendPoint = XmlData.GetXmlNode(document.DocumentElement, XmlNodeParentNames[(int)kind], true);

			foreach (XmlNode node in appendPoint.ChildNodes)
			{
				if (node.Name != XmlNodeNames[(int)kind]) continue;
				
				XmlAttribute nameAttr = node.Attributes["name"];
				// Names are compared exactly and case-sensitively. The method returns null when
				// there is no match.
				if (nameAttr != null && nameAttr.InnerText == name) return node;
			}

			return null;
		}
	}
}
