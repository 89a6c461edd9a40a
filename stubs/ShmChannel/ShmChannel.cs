// Stand-in for the shared-memory remoting channel PHP.Core.ShmChannel, which cannot be had here.
// It hands on to the framework's IpcChannel: the "section" property is the server's IPC port
// name, a channel without a section listens on a private port name so that callbacks reach it,
// and a URL shm://section/uri is the IPC URL ipc://section/uri.
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Messaging;

namespace PHP.Core
{
	public class ShmChannel : IChannelSender, IChannelReceiver
	{
		private const string Scheme = "shm://";
		private const string IpcScheme = "ipc://";

		private readonly IpcChannel channel;
		private readonly string name;

		public ShmChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider,
			IServerChannelSinkProvider serverSinkProvider)
		{
			name = properties["name"] as string ?? "shm";
			Hashtable ipcProperties = new Hashtable();
			ipcProperties["name"] = name + "-ipc";
			ipcProperties["portName"] = properties["section"] as string ?? "netsim-" + Guid.NewGuid().ToString("N");
			channel = new IpcChannel(ipcProperties, clientSinkProvider, serverSinkProvider);
		}

		private static string ToIpcUrl(string url)
		{
			if (url != null && url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
				return IpcScheme + url.Substring(Scheme.Length);
			return url;
		}

		public string ChannelName { get { return name; } }

		public int ChannelPriority { get { return channel.ChannelPriority; } }

		public string Parse(string url, out string objectURI)
		{
			return channel.Parse(ToIpcUrl(url), out objectURI);
		}

		public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
		{
			IMessageSink sink = channel.CreateMessageSink(ToIpcUrl(url), remoteChannelData, out objectURI);
			return sink != null && url != null && url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase) ? new IpcUriSink(sink) : sink;
		}

		/// <summary>
		/// A proxy made from a shm:// URL sends that URL as the call's URI, which the IPC server
		/// cannot parse: it is sent as the ipc:// URL.
		/// </summary>
		private class IpcUriSink : IMessageSink
		{
			private readonly IMessageSink next;

			public IpcUriSink(IMessageSink next) { this.next = next; }

			public IMessageSink NextSink { get { return next; } }

			public IMessage SyncProcessMessage(IMessage msg)
			{
				msg.Properties["__Uri"] = ToIpcUrl((string)msg.Properties["__Uri"]);
				return next.SyncProcessMessage(msg);
			}

			public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
			{
				msg.Properties["__Uri"] = ToIpcUrl((string)msg.Properties["__Uri"]);
				return next.AsyncProcessMessage(msg, replySink);
			}
		}

		public object ChannelData { get { return channel.ChannelData; } }

		public string[] GetUrlsForUri(string objectURI)
		{
			return channel.GetUrlsForUri(objectURI);
		}

		public void StartListening(object data)
		{
			channel.StartListening(data);
		}

		public void StopListening(object data)
		{
			channel.StopListening(data);
		}
	}
}
