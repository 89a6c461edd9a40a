// Stand-in for the Windows native types (winsock2.h, ws2spi.h, winbase.h, windef.h) and the
// provider's own _REDIRECTION block that the mixed-mode original took from its C++ headers.
// They keep the 32-bit Windows layouts the Wsp* functions read through pointers: sockaddr and
// sockaddr_in 16 bytes (family at 0, port in network order at 2, address at 4), fd_set a 4-byte
// count then up to 64 4-byte handles, timeval two ints (seconds, microseconds), _REDIRECTION a
// NUL-terminated computer name at offset 4 and a port at offset 36. The others are only passed
// on and have their Windows sizes.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
public unsafe struct sockaddr
{
    public ushort sa_family;
    public fixed sbyte sa_data[14];
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
public unsafe struct sockaddr_in
{
    public short sin_family;
    public ushort sin_port;
    public uint sin_addr;
    public fixed sbyte sin_zero[8];
}

[StructLayout(LayoutKind.Sequential, Size = 260)]
public unsafe struct fd_set
{
    public uint fd_count;
    public fixed uint fd_array[64];
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct timeval
{
    public int tv_sec;
    public int tv_usec;
}

[StructLayout(LayoutKind.Explicit, Size = 40)]
public unsafe struct _REDIRECTION
{
    [FieldOffset(4)] public fixed sbyte computer[32];
    [FieldOffset(36)] public ushort port;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct _WSABUF { }

[StructLayout(LayoutKind.Sequential, Size = 20)]
public struct _OVERLAPPED { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct _WSATHREADID { }

[StructLayout(LayoutKind.Sequential, Size = 72)]
public struct _QualityOfService { }

[StructLayout(LayoutKind.Sequential, Size = 44)]
public struct _WSANETWORKEVENTS { }

[StructLayout(LayoutKind.Sequential, Size = 628)]
public struct _WSAPROTOCOL_INFOW { }

[StructLayout(LayoutKind.Sequential, Size = 12)]
public struct _SECURITY_ATTRIBUTES { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct HWND__ { }
