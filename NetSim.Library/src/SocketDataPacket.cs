using System;
using NetSim.Core;
using System.Net.Sockets;

namespace NetSim.Library
{
	/// <summary>
	/// This class represents a data packet used in the TCP connection.  
	/// This is used both by the simulator to 
	/// transmit packets throughout its route as well as by the program to signal 
	/// the internal protocol state.
	/// </summary>
	/// <remarks>
	/// Since this class contains the ProtocolType, which the application may also
	/// reference if it uses sockets, then we're going to require that the App 
	/// reference the Library.
	/// We require that the App reference the Library, which reference the Core.
	/// </remarks>
	public class SocketDataPacket: DataPacket
	{
		// MEMBERS
		private ProtocolType     protocol;

		// the supported options; some options may not be appropriate for some protocols
		[Flags]
		public enum TransferOptions
		{
			/// <summary>
			/// Values are distinct bits so several options can be combined in one packet, e.g.
			/// Connect | EndOfData is 0x0005.
			/// </summary>
			None                 = 0x0000,
			Connect              = 0x0001,
			Disconnect           = 0x0002,
			EndOfData            = 0x0004,
			OutOfBandData        = 0x0008,
			ConnectionAccepted   = 0x0010,
		}

		// PROPERTIES
		public ProtocolType Protocol
		{
			get { return this.protocol; }
		}

		// OPTIONS
		public TransferOptions Options = TransferOptions.None;

		// ADDRESSING
		/// <summary>
		/// This is the port on which this packet originated.
		/// </summary>
		public ushort LocalPort;

		/// <summary>
		/// This is the port that the packet will be sent to.
		/// </summary>
		public ushort RemotePort;

		// CREATION
		/// <summary>
		/// Creates a SocketDataPacket for the specified protocol.
		/// </summary>
		public static SocketDataPacket CreatePacket(byte[] array, int offset, ProtocolType protocol)
		{
			// The length defaults to everything from offset to the end of the array, so an offset
			// past the end gives a negative length.
			return SocketDataPacket.CreatePacket(array, offset, array.Length - offset, protocol);
		}
		/// <summary>
		/// Creates a SocketDataPacket for the specified protocol.
		/// </summary>
		public static SocketDataPacket CreatePacket(byte[] array, int offset, int len, ProtocolType protocol)
		{
			// Callers go through this factory method because the constructor is protected;
			// subclasses can still chain to it.
			return new SocketDataPacket(array, offset, len, protocol);
		}
		// CONSTRUCTORS
		protected SocketDataPacket(byte[] array, int offset, int len, ProtocolType protocol): base(array, offset, len)
		{
			// The protocol is fixed at construction; the Protocol property has no setter.
			this.protocol = protocol;
		}



	}
}
