using System.Windows.Forms;
using System.Xml;

using NetSim.Core;




namespace NetSim.Gui
{
	/// <summary>
	/// our config node wrapper saves original config XmlNode and creates a string representation out of it
	/// </summary>
	class NodeProperty
	{
		XmlNode configNode;

		public NodeProperty(XmlNode configNode)
		{
			this.configNode = configNode;
		}

		public override string ToString()
		{
			// create fancy string from the xml tag
			string strNode = (configNode.Attributes["name"] != null) ? configNode.Attributes["name"].InnerText : "<unnamed>";
			// The class attribute is optional; when present it is appended in parentheses, e.g.
			// "r1 (Router)", or "<unnamed> (Router)" with no name.
			if (configNode.Attributes["class"] != null) strNode += " (" + configNode.Attributes["class"].InnerText + ')';
			return strNode;
		}
	}
}
