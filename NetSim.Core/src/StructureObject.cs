/*
 * Common base for configurable simulation objects. Configure finds an XML file relative to the
 * simulator's main configuration file, parses it into an XmlDocument and passes it to the
 * overridable XmlConfigure. The other members are default capabilities: no disabling and no
 * reconfiguring. By default Enabled reads true, while its setter and Reconfigure throw
 * InvalidOperationException unless a subclass overrides them.
 */
using System;
using System.Xml;

namespace NetSim.Core
{
	/// <summary>
	/// Summary description for StructureObject.
	/// </summary>
	public abstract class StructureObject : IStructureObject, ISuspendable
	{
		string name;

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		protected string configurationFile;

		public StructureObject ()
		{ }

		public virtual void Configure (string filePath)
		{
			XmlValidatingReader validatingReader = null;

			System.IO.Stream stream = null;
			try
			{
				// path relative to the main XML configuration file
				string fullPath;
				fullPath = System.IO.Path.GetDirectoryName (Simulator.GetInstance ().MainConfigFile);
				fullPath = System.IO.Path.Combine (fullPath, filePath);
				// With a main file at conf/main.xml and filePath nodes/a.xml, this opens
				// conf/nodes/a.xml; a rooted filePath replaces the directory, as Path.Combine
				// does.
				stream = new System.IO.FileStream (fullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);

				XmlTextReader textReader = new XmlTextReader (stream);
				// Both readers have a null XmlResolver, so no external DTDs or entities are
				// fetched while the document loads.
				textReader.XmlResolver = null;
				validatingReader = new XmlValidatingReader (textReader);
				validatingReader.XmlResolver = null;

				XmlDocument document = new XmlDocument ();
				document.Load (validatingReader);

				// configurationFile is recorded only after parsing succeeds, just before
				// XmlConfigure runs.
				configurationFile = filePath;
				XmlConfigure (document);
			}
			catch (System.IO.FileNotFoundException e)
			{
				throw new InitializationException (string.Format ("Configuration file {0} was not found", filePath), e);
			}
			catch (System.Xml.Schema.XmlSchemaException e)
			{
				throw new InitializationException (string.Format ("Configuration file {0} does not conform to the XML schema", filePath), e);
			}
			catch (XmlException e)
			{
				throw new InitializationException (string.Format ("Error reading configuration file {0}. If it is not XML file, you have to override Configure() method", filePath), e);
			}
			catch (Exception e)
			{
				// Anything else, including an exception thrown by a subclass's XmlConfigure, also
				// becomes InitializationException with the cause as inner exception, and the
				// finally block still closes the stream.
				throw new InitializationException (string.Format ("Error configuring module according to configuration file {0}", filePath), e);
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}
		}

		/// <summary>
		/// Method is called after Configure() has been called and configuration file
		/// has been loaded into an XmlDocument object.
		/// </summary>
		/// <param name="document">Loaded XML document, describing this module.</param>
		public virtual void XmlConfigure (XmlDocument document)
		{
		}

		public virtual bool CanDisable
		{
			get { return false; }
		}

		public virtual bool CanReconfigure
		{
			get { return false; }
		}

		public virtual bool Enabled
		{
			get { return true; }
			set { throw new InvalidOperationException ("Enabling/disabling is not supported"); }
		}

		public virtual void Reconfigure ()
		{
			throw new InvalidOperationException ("Reconfiguring is not supported");
		}
	}
}
