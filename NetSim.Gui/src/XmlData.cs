using System.Xml;
using System.IO;

namespace NetSim.Gui
{
	/// <summary>
	/// Base class defining generic function for loading and saving Xml configuration files.
	/// </summary>
	public abstract class XmlData
	{
		public const string NetSimNamespace = "http://netsim.example/NetSimConfig";

		/// <summary>
		/// Name (with path) of the configuration file.
		/// </summary>
		protected string fileName;

		/// <summary>
		/// Returns name (with path) of the configuration file.
		/// </summary>
		public string FileName { get {return fileName;} }

		/// <summary>
		/// Overloaded in derived classes. Processes the already loaded Xml configuration file document.
		/// </summary>
		/// <param name="document">The XmlDocument encapsulating the loaded configuration file.</param>
		public abstract void LoadDocument(XmlDocument document);

		/// <summary>
		/// Loads the XmlDocument from the configuration file and passes it to LoadDocument() method.
		/// </summary>
		/// <param name="filePath">Name (with path) of the configuration file.</param>
		public virtual void Load(string filePath)
		{
			// The full path is stored so that the argument-less Save() writes back to this same
			// file even if the current directory changes later.
			fileName = Path.GetFullPath(filePath);

			Stream stream = null;
			try
			{
				// FileMode.Open never creates the file. A missing file raises
				// FileNotFoundException, which is wrapped below.
				stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				XmlTextReader reader = new XmlTextReader(stream);
				// Schema violations found by the validating reader surface as XmlSchemaException
				// and are reported apart from plain XML syntax errors.
				XmlValidatingReader validator = new XmlValidatingReader(reader);

				XmlDocument document = new XmlDocument();
				document.Load(validator);
				// LoadDocument runs inside the try, so XML and schema errors it raises are wrapped
				// the same way. A DataProcessingException it throws matches no catch clause and
				// reaches the caller unchanged.
				LoadDocument(document);
			}
			catch (FileNotFoundException e)
			{
				// The messages quote filePath as passed in, not the resolved full path.
				throw new DataProcessingException(string.Format("Configuration file {0} was not found", filePath), e);
			}
			catch (System.Xml.Schema.XmlSchemaException e)
			{
				throw new DataProcessingException(string.Format("Configuration file {0} does not conform to the XML schema", filePath), e);
			}
			catch (XmlException e)
			{
				throw new DataProcessingException(string.Format("Error reading configuration file {0}", filePath), e);
			}
			finally
			{
				// The stream is closed on every path, including when an exception is wrapped and
				// rethrown.
				if (stream != null) stream.Close();
			}
		}

		/// <summary>
		/// Overloaded in derived classes. Creates XmlDocument which encapsulated the internal data.
		/// </summary>
		/// <param name="document">The created XmlDocument.</param>
		public abstract void SaveDocument(out XmlDocument document);

		/// <summary>
		/// Saves the internal data into the configuration file.
		/// </summary>
		public void Save() {Save(fileName);}

		/// <summary>
		/// Saves the internal data into the specified configuration file.
		/// </summary>
		/// <param name="file">Name (with path) of the configuration file.</param>
		public virtual void Save(string file)
		{
			XmlDocument document;
			// The document is built before the writer is opened. If SaveDocument throws, as
			// GeneralData's does, the target file is never created or truncated.
			SaveDocument(out document);

			// XmlTextWriter creates the file or overwrites an existing one.
			XmlTextWriter writer = new XmlTextWriter(file, System.Text.Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			try
			{
				document.Save(writer);
			}
			finally
			{
				writer.Close();
			}
		}

		/// <summary>
		/// Only direct children of parent are searched, and the first whose qualified Name matches
		/// is returned. When create is true and no match exists, a new empty element is appended;
		/// otherwise null is returned.
		/// </summary>
		internal static XmlNode GetXmlNode(XmlNode parent, string nodeName, bool create)
		{
			XmlNodeList childNodes = parent.ChildNodes;
			foreach (XmlNode node in childNodes)
				if (node.Name == nodeName)
					return node;

			if (!create) return null;

			XmlDocumentFragment tmpNode = parent.OwnerDocument.CreateDocumentFragment();
			// The element is built through a fragment so that it carries the NetSim default
			// namespace. nodeName must be a valid XML name, or setting InnerXml throws
			// XmlException.
			tmpNode.InnerXml = string.Format("<{0} xmlns=\"{1}\" />", nodeName, NetSimNamespace);
			return parent.AppendChild(tmpNode.FirstChild);
		}

		internal static XmlAttribute GetXmlAttribute(XmlNode node, string attributeName, bool create)
		{
			XmlAttribute attribute = node.Attributes[attributeName];
			if (attribute != null) return attribute;

			if (!create) return null;

			XmlDocumentFragment tmpNode = node.OwnerDocument.CreateDocumentFragment();
			// The attribute is parsed on a placeholder element and then appended to node. It has
			// no namespace and starts with an empty value.
			tmpNode.InnerXml = string.Format("<X {0}=\"\" />", attributeName);
			return node.Attributes.Append(tmpNode.FirstChild.Attributes[0]);
		}
	}
}
