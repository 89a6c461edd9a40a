using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Xml;

using NetSim.Core;

namespace NetSim.Library.Applications
{
	/// <summary>
	/// Minimal web server serving configured pages on port 80.
	/// </summary>
	public class SimpleWebServer : NodeApplication
	{

		/// <summary>
		/// The request path maps to the raw response text. errorPages maps an int status code to
		/// its text.
		/// </summary>
		Hashtable pages = new Hashtable();
		Hashtable errorPages = new Hashtable();

		/// <summary>
		/// Constructor
		/// </summary>
		public SimpleWebServer()
		{
		}

		/// <summary>
		/// Application entry-point
		/// </summary>
		/// <returns>
		/// Returns application result code.
		/// </returns>
		protected override int Run()
		{
			NetSimSocket listeningSocket = new NetSimSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, Node);
			listeningSocket.Bind(new IPEndPoint(System.Net.IPAddress.Any, 80));
			listeningSocket.Listen(20);

			while (true)
			{
				NetSimSocket socket = listeningSocket.Accept();

				// Each connection is handled on the thread pool. ProcessRequest owns the socket
				// and closes it.
				ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessRequest), socket);
			}
		}

		private void ProcessRequest(object state)
		{
			NetSimSocket socket = (NetSimSocket)state;
			byte[] buffer = new byte[10000];

			// read request
			StringBuilder request = new StringBuilder();
			int offset = 0;
			int length = 0;
			string msgstr;
			do
			{
				length = socket.Receive(buffer, offset, buffer.Length - offset, SocketFlags.None);
				for (int i = offset; i < offset + length; i++)
					request.Append(Convert.ToChar(buffer[i]));
				msgstr = request.ToString();
				if (msgstr.IndexOf("\r\n\r\n") >= 0)
					break;	// message terminator found

				offset += length;
			} while (length > 0);

			// find page
			bool pageFound = true;
			string page = null; 
			string requestText = request.ToString();
			int endOfFirstLine = requestText.IndexOf("\r\n");
			if (endOfFirstLine < 0)
				pageFound = false;
			else
			{
				string requestLine = requestText.Substring(0, endOfFirstLine);
				int endOfPath = requestLine.IndexOf(" HTTP/1.1");
				// Only "GET <path> HTTP/1.1" is accepted. For "GET /a HTTP/1.1", endOfPath is 6
				// and the path is "/a". The lookup is exact, including any query string.
				if ((endOfPath < 4) || (requestLine.Substring(0, 4) != "GET "))
					pageFound = false;

				if (pageFound)
					page = (string)pages[requestLine.Substring(4, endOfPath - 4)];
			}

			if (page == null)
			{
				// send 404 error page
				page = (string)errorPages[404];
			}

			if (page != null)
			{
				// write page
				byte[] sendBuff = Encoding.UTF8.GetBytes(page);	// any character of the page, also those above 255

				socket.Send(sendBuff);
			}

			socket.Shutdown(SocketShutdown.Both);
			// wait some time so the data is sent
			Thread.Sleep(3);
			socket.Close();
		}



		#region XML configuration

		/// <summary>
		/// Reads the configuration information from given XML document section
		/// <summary>
		/// <param name="document">
		/// The configuration XML document.
		/// </param>
		public override void XmlConfigure(System.Xml.XmlDocument document)
		{
			XmlElement root = document.DocumentElement;

			for (XmlNode node = root.FirstChild; node != null; node = node.NextSibling)
				switch(node.Name)
				{
					case "WebPage":	AddWebPage(node); break;
					case "ErrorPage": AddErrorPage(node); break;
				}
		}


		/// <summary>
		/// Add web page
		/// </summary>
		/// <param name="node">
		/// XML node describing web page
		/// </param>
		private void AddWebPage(XmlNode node)
		{
			XmlAttribute path = node.Attributes["path"];
			if (path == null) throw new InitializationException(String.Format("'path' attribute is mandatory at 'WebPage' xml node in SimpleWebServer configuration at node '{0}'", Node.Name));

			try
			{
				// Hashtable.Add throws ArgumentException on a duplicate path.
				pages.Add(path.InnerText, node.InnerText);
			}
			catch (ArgumentException)
			{
				throw new InitializationException(String.Format("Page with path '{0}' already exist in SimpleWebServer configuration at node '{1}'", path.InnerText, Node.Name));
			}
		}

		/// <summary>
		/// Add error page
		/// </summary>
		/// <param name="node">
		/// XML node describing error page
		/// </param>
		private void AddErrorPage(XmlNode node)
		{
			XmlAttribute code = node.Attributes["code"];
			if (code == null) throw new InitializationException(String.Format("'code' attribute is mandatory at 'ErrorPage' xml node in SimpleWebServer configuration at node '{0}'", Node.Name));

			int intCode;
			try
			{
				intCode = Int32.Parse(code.InnerText);
			}
			catch (Exception)
			{
				throw new InitializationException(String.Format("Wrong format of 'code' attribute at 'ErrorPage' xml node in SimpleWebServer configuration at node '{0}'", Node.Name));
			}

			
			try
			{
				errorPages.Add(intCode, node.InnerText);
			}
			catch (ArgumentException)
			{
				throw new InitializationException(String.Format("Error page with code '{0}' already exist in SimpleWebServer configuration at node '{1}'", intCode, Node.Name));
			}
		}


		#endregion
	}
}
