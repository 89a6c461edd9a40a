/*
 * Declares a combinable set of socket event kinds, each a distinct power of two so they merge with
 * bitwise OR. Alongside it are three callback shapes for select, receive and send completions.
 */
using System;
using System.Runtime.CompilerServices;

namespace NetSim.Core
{
    // WSAAsyncSelect
	[Flags]
	[Serializable]
	public enum AsyncSelectEvent
	{
		/// <summary>
		/// Zero, so an empty mask shares no bit with any other flag.
		/// </summary>
		None                  = 0,
		Read                  = 1,
		Write                 = 2,
		OutOfBand             = 4,
		Accept                = 8,
		Connect               = 16,
		Close                 = 32,
		Qos                   = 64,
		GroupQos              = 128,
        RoutingInterfaceChange = 256,
        AddressListChange     = 512,
	}
    
    public delegate void WrapperAsyncSelectDelegate(int socket, IntPtr hWnd, uint wMsg, AsyncSelectEvent events);

    public delegate void WrapperReceiveDelegate(byte[] data, int bytesTransferred, object state);

    public delegate void WrapperSendDelegate(int bytesTransferred, object state);
}
