using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace NetSim.Core
{
	[Serializable]
	public class Event
	{
		[Serializable]
		public enum EventType
		{
			Warning, Error, Notice
		}


		private EventType type;
		private DateTime time;
		private string message;
		private Exception exception;

		public EventType Type { get { return type;} }
		public DateTime Time { get { return time; } }
		public string Message { get { return message; } }
		public Exception Exception { get { return exception; } }

		public Event(EventType type, string message) : this(type, message, null) {}
		public Event(EventType type, string message, Exception exception)
		{
			this.type = type;
			// The wall-clock time of logging, not the simulated time.
			this.time = DateTime.Now;
			this.message = message;
			this.exception = exception;
		}
	}

	public class EventLog
	{
		/// <summary>
		/// Delegate class for the NewEntryEvent method. You must use this when
		/// hooking for the sender's event.
		/// </summary>
		/// <param name="eventType"></param>
		public delegate void NewEntryDelegate(Event.EventType eventType);

		private NewEntryDelegate newEntryHandlers;
		public event NewEntryDelegate NewEntryEvent
		{
			// The event uses a plain delegate field, so add and remove are synchronized to keep
			// concurrent subscriptions from being lost.
			[MethodImpl(MethodImplOptions.Synchronized)] add { newEntryHandlers +=value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { newEntryHandlers-= value; }
		}

		/// <summary>
		/// The list is synchronized because logging can happen from several threads. Entries are
		/// read oldest first.
		/// </summary>
		private ArrayList events = ArrayList.Synchronized(new ArrayList());

		public EventLog() {}
		
		public void Warning(string message)
		{
			Warning(message, null);
		}

		public void Warning(string message, Exception exception)
		{
			events.Add(new Event(Event.EventType.Warning, message, exception));
			// Handlers run on the logging thread and receive only the type. The entry itself is
			// read through GetLogEntry.
			NewEntryDelegate handler = newEntryHandlers;
			if (handler != null)
				handler(Event.EventType.Warning);
		}
	
	
		public void Error(string message)
		{
			Error(message, null);
		}

		public void Error(string message, Exception exception)
		{
			events.Add(new Event(Event.EventType.Error, message, exception));
			NewEntryDelegate handler = newEntryHandlers;
			if (handler != null)
				handler(Event.EventType.Error);
		}
	
		public void Notice(string message)
		{
			Notice(message, null);
		}

		public void Notice(string message, Exception exception)
		{
			events.Add(new Event(Event.EventType.Notice, message, exception));
			NewEntryDelegate handler = newEntryHandlers;
			if (handler != null)
				handler(Event.EventType.Notice);
		}


		/// <summary>
		/// Returns true if it was able to retrieve event log entry. Otherwise 
		/// no more log entries are left.
		/// </summary>
		/// <param name="e"></param>
		/// <param name="remove"></param>
		/// <returns></returns>
		public bool GetLogEntry(out Event e, bool remove)
		{
			e = null;

			// Checking, reading and removing happen under one lock, so two readers do not take the
			// same entry.
			lock (events.SyncRoot)
			{
				if (events.Count == 0)
					return false;
				e = (Event) events[0];
				if (remove) events.RemoveAt(0);
			}
			
			return true;
		}
	}
}
