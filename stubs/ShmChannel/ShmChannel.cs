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
			return sink == null ? null : new IpcUrlSink(sink);
		}

		/// <summary>
		/// A call made through a shm:// URL carries that URL to the server, whose IPC channel parses
		/// only ipc:// URLs: the call is sent under the IPC URL instead.
		/// </summary>
		private class IpcUrlSink : IMessageSink
		{
			private readonly IMessageSink next;

			public IpcUrlSink(IMessageSink next) { this.next = next; }

			public IMessageSink NextSink { get { return next; } }

			public IMessage SyncProcessMessage(IMessage msg)
			{
				return next.SyncProcessMessage(ToIpc(msg));
			}

			public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
			{
				return next.AsyncProcessMessage(ToIpc(msg), replySink);
			}

			private static IMessage ToIpc(IMessage msg)
			{
				IMethodMessage call = msg as IMethodMessage;
				if (call != null && call.Uri != null && call.Uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
					msg.Properties["__Uri"] = ToIpcUrl(call.Uri);
				return msg;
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
