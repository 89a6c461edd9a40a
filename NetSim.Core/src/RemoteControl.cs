/*
 * Exposes the simulator singleton to a remoting client. The client can pause, resume and stop it,
 * and read log entries. It can also query, enable, disable or reconfigure items, found either
 * directly by kind and name or by kind and name inside a named node. Each instance subscribes to
 * the event log, and new entries are forwarded to one static callback that all instances share;
 * registering again replaces that callback. Lookup failures and InvalidOperationException from an
 * item are rethrown as RemoteControlException, a serializable error the client receives.
 */
using System;


namespace NetSim.Core
{
	public class RemoteControl : MarshalByRefObject
	{
		public RemoteControl()
		{
			// Each new instance adds its own handler, so with several instances the shared
			// callback is notified once per instance for the same entry.
			Simulator.GetInstance().Events.NewEntryEvent += new EventLog.NewEntryDelegate(newLogEntry);
		}

		public enum SimulatorEvent
		{
			NewLogEntry
		};

		public interface ICallback
		{
			void NewEvent(SimulatorEvent e);
			void EnabledDisabled(BasicObjectKind objKind, string name, bool enabled);
		};

		/// <summary>
		/// Static, so one registration serves every instance; while it is null, notifications are
		/// dropped.
		/// </summary>
		private static ICallback callback = null;

		public void RegisterCallback(ICallback c)
		{
			callback = c;
		}

		private void newLogEntry(Event.EventType eventType)
		{
			// The client learns only that an entry arrived, not its type or content; it then pulls
			// entries with GetLogEntry.
			if (callback == null) return;

			// Any exception from the callback is swallowed so it never propagates back into the
			// event log that raised the entry.
			try
			{
				callback.NewEvent(SimulatorEvent.NewLogEntry);
			}
			catch (Exception)
			{};
		}

		public void Pause()
		{
			Simulator.GetInstance().Pause();
		}

		public void Resume()
		{
			Simulator.GetInstance().Resume();
		}

		public void Stop()
		{
			// Stop only sets the WaitForStop event instead of stopping anything directly; the
			// effect depends on the code waiting on that event.
			Simulator.GetInstance().WaitForStop.Set();
		}

		/// <summary>
		/// A null lease means remoting never expires this object, so client proxies stay connected.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public bool GetLogEntry(out Event e, bool remove)
		{
			return Simulator.GetInstance().Events.GetLogEntry(out e, remove);
		}

		/// <summary>
		/// Serializable, so the client gets a copy of the item's three flags taken at call time.
		/// </summary>
		[Serializable]
		public struct SuspendInfo
		{
			public bool CanDisable;
			public bool CanReconfigure;
			public bool Enabled;

			public SuspendInfo(bool canDisable, bool canReconfigure, bool enabled)
			{
				CanDisable = canDisable;
				CanReconfigure = canReconfigure;
				Enabled = enabled;
			}
		}

		public void GetSuspendInfo(out SuspendInfo info, BasicObjectKind basicKind, string basicName)
		{
			ISuspendable item = Simulator.GetInstance().GetItem(basicKind, basicName);

			if (item == null)
				throw new RemoteControlException("No such item found.");

			info = new SuspendInfo(item.CanDisable, item.CanReconfigure, item.Enabled);
		}

		/// <summary>
		/// The node is resolved first, so a missing node and a missing item at an existing node
		/// produce different messages.
		/// </summary>
		public void GetSuspendInfo(out SuspendInfo info, NodeItemKind nodeItemKind, string itemName, string nodeName)
		{
			Node node = Simulator.GetInstance().GetNode(nodeName);

			if (node == null)
				throw new RemoteControlException("No such node found.");

			ISuspendable item = node.GetItem(nodeItemKind, itemName);

			if (item == null)
				throw new RemoteControlException(String.Format("No such item at the node {0} found.", nodeName));
			
			info = new SuspendInfo(item.CanDisable, item.CanReconfigure, item.Enabled);
		}

		public void SetEnabled(BasicObjectKind basicKind, string basicName, bool enabled)
		{
			ISuspendable item = Simulator.GetInstance().GetItem(basicKind, basicName);

			if (item == null)
				throw new RemoteControlException("No such item found.");

			// Only InvalidOperationException is wrapped; other exceptions from the setter reach
			// the caller unchanged.
			try
			{
				item.Enabled = enabled;
			}
			catch (InvalidOperationException e)
			{
				throw new RemoteControlException("Cannot change enabled/disabled: " + e.Message, e);
			}
		}

		public void SetEnabled(NodeItemKind nodeItemKind, string itemName, string nodeName, bool enabled)
		{
			Node node = Simulator.GetInstance().GetNode(nodeName);

			if (node == null)
				throw new RemoteControlException("No such node found.");

			ISuspendable item = node.GetItem(nodeItemKind, itemName);

			if (item == null)
				throw new RemoteControlException(String.Format("No such item at the node {0} found.", nodeName));

			try
			{
				item.Enabled = enabled;
			}
			catch (InvalidOperationException e)
			{
				throw new RemoteControlException("Cannot change enabled/disabled: " + e.Message, e);
			}
		}

		public void Reconfigure(BasicObjectKind basicKind, string basicName)
		{
			ISuspendable item = Simulator.GetInstance().GetItem(basicKind, basicName);

			if (item == null)
				throw new RemoteControlException("No such item found.");

			try
			{
				item.Reconfigure();
			}
			catch (InvalidOperationException e)
			{
				throw new RemoteControlException("Cannot reconfigure: " + e.Message, e);
			}
		}
		
		public void Reconfigure(NodeItemKind nodeItemKind, string itemName, string nodeName)
		{
			Node node = Simulator.GetInstance().GetNode(nodeName);

			if (node == null)
				throw new RemoteControlException("No such node found.");

			ISuspendable item = node.GetItem(nodeItemKind, itemName);

			if (item == null)
				throw new RemoteControlException(String.Format("No such item at the node {0} found.", nodeName));
			
			try
			{
				item.Reconfigure();
			}
			catch (InvalidOperationException e)
			{
				throw new RemoteControlException("Cannot reconfigure: " + e.Message, e);
			}
		}

		/// <summary>
		/// Pushes an enable or disable change to the registered client callback; like newLogEntry,
		/// it does nothing without a callback and ignores callback failures.
		/// </summary>
		public void EnabledDisabled(BasicObjectKind objKind, string name, bool enabled)
		{
			if (callback == null) return;

			try
			{
				callback.EnabledDisabled(objKind, name, enabled);
			}
			catch (Exception){};
		}
	}

	/// <summary>
	/// The protected serialization constructor lets the exception be rebuilt on the client side of
	/// the remoting boundary.
	/// </summary>
	[Serializable]
	public class RemoteControlException : System.ApplicationException
	{
		public RemoteControlException()
			: base() {}

		public RemoteControlException(string msg)
			: base(msg) {}

		public RemoteControlException(string msg, Exception inner)
			: base (msg, inner) {}

		protected RemoteControlException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context) {}
	}
}
