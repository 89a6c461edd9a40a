using System;

namespace NetSim.Core
{
	/// <summary>
	/// Base class for exceptions.
	/// </summary>
	public class SimulatorException : ApplicationException
	{
		/// <summary>
		/// Derives from ApplicationException, so callers can catch every simulator error through
		/// this base.
		/// </summary>
		public SimulatorException(string message):base(message){}
		public SimulatorException(string message, Exception innerException):base(message, innerException){}
	}

	/// <summary>
	/// Exception thrown when error while initializing network nodes/adapters/devices
	/// configurations occured. Read the exception's message to find the
	/// cause.
	/// </summary>
	public class InitializationException : SimulatorException
	{
		/// <summary>
		/// Node throws this for an adapter without a name and for duplicate adapter or module
		/// names.
		/// </summary>
		public InitializationException(string message):base(message){}
		public InitializationException(string message, Exception innerException):base(message, innerException){}
	}

	public class PacketCreationException : SimulatorException
	{
		public PacketCreationException(string message):base(message){}
		public PacketCreationException(string message, Exception innerException):base(message, innerException){}
	}

}
