// Stand-in for NetSim's update server, http://updates.example/netsim/, which cannot be had here.
// Help > Check for updates in the GUI asks it for version.txt and takes the file's last word as
// the newest version. Started as
//     mono UpdateServer.exe [port [folder]]
// it listens on 127.0.0.1 (port 8280 unless given, 0 takes a free one) and answers each request,
// also one sent to it as the client's HTTP proxy (GET http://updates.example/netsim/version.txt),
// with the file of the path's name from the folder (the current one unless given), else 404.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NetSim.Stubs
{
	public static class UpdateServer
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8280;
			string folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Serving {0} at http://{1}/", folder, listener.LocalEndpoint);
			while (true)
				using (TcpClient client = listener.AcceptTcpClient())
					try
					{
						Answer(client.GetStream(), folder);
					}
					catch (IOException e)
					{
						Console.WriteLine(e.Message);
					}
		}

		private static void Answer(NetworkStream stream, string folder)
		{
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string requestLine = reader.ReadLine() ?? "";
			// the headers end with an empty line
			for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
			{
			}
			string[] request = requestLine.Split(' ');
			Uri uri;
			string file = null;
			if (request.Length > 1 && Uri.TryCreate(new Uri("http://localhost/"), request[1], out uri) && Path.GetFileName(uri.AbsolutePath) != "")
				file = Path.Combine(folder, Path.GetFileName(uri.AbsolutePath));
			byte[] body = file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
			string status = body != null ? "200 OK" : "404 Not Found";
			Console.WriteLine("{0} -> {1}", requestLine, status);
			if (body == null)
				body = Encoding.ASCII.GetBytes("Not found\n");
			byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.0 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, body.Length));
			stream.Write(head, 0, head.Length);
			stream.Write(body, 0, body.Length);
		}
	}
}
