/*
 * Implements a set of socket entry points by forwarding each one to a RemoteSocketsManager. Each
 * method reads raw native memory (sockaddr, fd_set, timeval or option buffers), turns it into .NET
 * socket types, and calls the manager returned by RemoteSockets.GetManager. GetManager is passed
 * the null-terminated 8-bit string at offset 4 and the 16-bit value at offset 36 of the
 * _REDIRECTION block. ToIPEndPoint and FromIPEndPoint convert between the 16-byte sockaddr layout
 * and IPEndPoint, and the bind, connect, name and string methods share them. Failures return -1
 * (or a method-specific value) with a numeric code written to *lpErrno. Exceptions from the
 * manager are caught and mapped to those codes.
 */
using System;
using System.Runtime.InteropServices;
using static CrtDll;

/// <summary>
/// Holds native imports declared as unmanaged, PreserveSig methods with no managed bodies, so the
/// runtime resolves and calls them directly. It also holds the managed socket entry points, which
/// are all static and keep no state between calls.
/// </summary>
internal class Module {
    // Methods
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int _DllMainCRTStartup(void* hinstDLL, uint fdwReason, void* lpvReserved);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern void Sleep(uint dwMilliseconds);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int InterlockedExchange(int* target, int value);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern uint GetCurrentThreadId();
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void* CreateSemaphoreA(_SECURITY_ATTRIBUTES* lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, sbyte* lpName);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int CloseHandle(void* hObject);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int MessageBoxA(HWND__* hWnd, sbyte* lpText, sbyte* lpCaption, uint uType);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void* memcpy(void* dest, void* src, uint count);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void _assert(sbyte* message, sbyte* file, uint line);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int ReleaseSemaphore(void* hSemaphore, int lReleaseCount, int* lpPreviousCount);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void* @new(uint size);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void delete(void* pointer);

    /// <summary>
    /// Forwards to the CrtDll initializer. DllForceTerm below calls the matching terminator;
    /// callers pair the two around use of native runtime services.
    /// </summary>
    public static void DllEnsureInit() { __crt_dll_initialize(); }
    public static void DllForceTerm() { __crt_dll_terminate(); }

    /// <summary>
    /// Passes the value through to NestingCounter.Count and returns its result unchanged; this
    /// class adds no logic of its own.
    /// </summary>
    public static int CountNesting(int add) {
        return global::NetSim.Core.NestingCounter.Count(add);
    }
    /// <summary>
    /// Passes the process and thread ids straight to NestingCounter.GetThreadStartAddress and
    /// returns its value without changes.
    /// </summary>
    public static uint GetThreadStartAddress(int pid, int tid) {
        return global::NetSim.Core.NestingCounter.GetThreadStartAddress(pid, tid);
    }
    /// <summary>
    /// Returns null instead of throwing when the buffer is too short or the family field at offset
    /// 0 is not 2, so callers test the result for null. A namelen of zero or less passes the length
    /// check, and only the family field is examined.
    /// </summary>
    public static unsafe global::System.Net.IPEndPoint ToIPEndPoint(sockaddr* name, int namelen) {
        sockaddr_in* sockaddrIn;
        if (namelen > 0 && (uint)namelen < 16u) {
            return null;
        }
        // The first 16 bits of the sockaddr hold the family; only value 2 is turned into an
        // endpoint here.
        if (*(ushort*)name != 2) {
            return null;
        }
        sockaddrIn = (sockaddr_in*)name;
        // The 4 address bytes are passed unchanged, because IPEndPoint's long constructor expects
        // network byte order. The port is swapped from network to host order and read unsigned.
        return new global::System.Net.IPEndPoint((long)(uint)(*(int*)((nint)sockaddrIn + 4)), (int)(ushort)global::System.Net.IPAddress.NetworkToHostOrder((short)(*(ushort*)((nint)sockaddrIn + 2))));
    }
    /// <summary>
    /// Writes an IPv4 endpoint into a caller buffer in the same 16-byte layout that ToIPEndPoint
    /// reads. It returns -1 without touching the buffer when *namelen is below 16. Otherwise it
    /// sets *namelen to 16, writes family 2 at offset 0, the port at offset 2 and the address at
    /// offsets 4 to 7.
    /// </summary>
    public static unsafe int FromIPEndPoint(global::System.Net.IPEndPoint ep, sockaddr* name, int* namelen) {
        sockaddr_in* sockaddrIn;
        byte[] addressBytes = null;
        // The unsigned comparison also rejects negative lengths, because a negative int becomes a
        // very large uint.
        if ((uint)(*namelen) < 16u) {
            return -1;
        }
        *namelen = 16;
        sockaddrIn = (sockaddr_in*)name;
        *(short*)sockaddrIn = 2;
        // Only the first four address bytes are copied. The bytes from GetAddressBytes are already
        // in network order, so they go out unchanged.
        addressBytes = ep.Address.GetAddressBytes();
        *(byte*)((nint)sockaddrIn + 4) = addressBytes[0];
        *(byte*)((nint)sockaddrIn + 5) = addressBytes[1];
        *(byte*)((nint)sockaddrIn + 6) = addressBytes[2];
        *(byte*)((nint)sockaddrIn + 7) = addressBytes[3];
        *(ushort*)((nint)sockaddrIn + 2) = (ushort)global::System.Net.IPAddress.HostToNetworkOrder((short)ep.Port);
        return 0;
    }

    /// <summary>
    /// Formats the address as "a.b.c.d:port" in UTF-16 with a terminating null. The length in and
    /// out is in bytes, not characters, and the length out counts the null.
    /// </summary>
    public static unsafe int WspAddressToString(sockaddr* lpsaAddress, uint dwAddressLength, _WSAPROTOCOL_INFOW* lpProtocolInfo, ushort* lpszAddressString, uint* lpdwAddressStringLength, int* lpErrno, _REDIRECTION* lpRedirection) {
        string endPointText;
        int charIndex;
        global::System.CharEnumerator enumerator = null;
        global::System.Net.EndPoint endPoint = null;

        endPointText = null;
        enumerator = null;

        // Parsing reuses ToIPEndPoint, so a non-family-2 or too-short address is rejected here
        // with code 10022 before any output is written.
        endPoint = global::Module.ToIPEndPoint(lpsaAddress, (int)dwAddressLength);
        if (endPoint == null) {
            *lpErrno = 10022;
            return -1;
        }

        endPointText = endPoint.ToString();
        if ((uint)((endPointText.Length + 1) * 2) > (uint)(*(int*)lpdwAddressStringLength)) {
            *lpErrno = 10014;
            return -1;
        }

        // Characters are stored as raw UTF-16 code units, two bytes each, with the byte offset
        // computed as charIndex * 2.
        enumerator = endPointText.GetEnumerator();
        charIndex = 0;
        while (enumerator.MoveNext()) {
            *(char*)((nint)lpszAddressString + charIndex * 2) = enumerator.Current;
            charIndex++;
        }
        *(char*)((nint)lpszAddressString + charIndex * 2) = '\0';

        *(int*)lpdwAddressStringLength = (endPointText.Length + 1) * 2;
        return 0;
    }
    /// <summary>
    /// Checks the family, builds an IPEndPoint from the raw address and port, then asks the manager
    /// to bind the socket handle to it. Each kind of exception maps to its own code: 10049 for a
    /// bad address, 10038 for a disposed object, 10048 for a SocketException, and 10050 for invalid
    /// operations and ApplicationException.
    /// </summary>
    public static unsafe int WspBind(uint s, sockaddr* name, int namelen, int* lpErrno, _REDIRECTION* lpRedirection) {
        global::System.Net.IPAddress address;
        global::NetSim.Core.RemoteSocketsManager manager = null;
        global::System.Net.IPEndPoint endPoint = null;

        address = null;

        // Only the family is checked, and namelen is never consulted. This method reads the port
        // and address from the buffer itself rather than using ToIPEndPoint.
        if (*(short*)name != 2) {
            *lpErrno = 10049;
            return -1;
        }
        endPoint = null;
        try {
            address = null;
            // An all-zero address means INADDR_ANY and is mapped to a new any-address, since
            // Mono's read-only IPAddress.Any cannot be serialized across remoting.
            if (*(int*)((nint)name + 4) == 0) {
                address = new global::System.Net.IPAddress(0L);
            }
            else {
                address = new global::System.Net.IPAddress((long)(uint)(*(int*)((nint)name + 4)));
            }
            // The port is swapped from network to host order and cast through ushort, so the full
            // range from 0 to 65535 reaches the IPEndPoint constructor without a negative value.
            endPoint = new global::System.Net.IPEndPoint(address, (int)(ushort)global::System.Net.IPAddress.NetworkToHostOrder((short)(*(ushort*)((nint)name + 2))));
        }
        catch (global::System.ArgumentOutOfRangeException) {
            *lpErrno = 10049;
            return -1;
        }

        try {
            // GetManager and Bind run inside one try block, so an exception from either of them is
            // reported through the catch clauses below.
            manager = global::NetSim.RemoteSockets.GetManager(new string((sbyte*)((nint)lpRedirection + 4)), *(ushort*)((nint)lpRedirection + 36));
            manager.Bind((int)s, endPoint);
        }
        catch (global::System.ObjectDisposedException) {
            *lpErrno = 10038;
            return -1;
        }
        catch (global::System.InvalidOperationException) {
            *lpErrno = 10050;
            return -1;
        }
        catch (global::System.Net.Sockets.SocketException) {
            *lpErrno = 10048;
            return -1;
        }
        catch (global::System.ApplicationException) {
            *lpErrno = 10050;
            return -1;
        }
        return 0;
    }
    /// <summary>
    /// Stub entry point: it does nothing except report code 10050 and return -1. WspCleanup,
    /// WspDuplicateSocket, WspEnumNetworkEvents, WspEventSelect, WspGetPeerName, WspRecvDisconnect
    /// and WspSendDisconnect follow the same pattern.
    /// </summary>
    public static unsafe int WspCancelBlockingCall(int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return -1;
    }
    public static unsafe int WspCleanup(int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return -1;
    }
    public static unsafe int WspCloseSocket(uint s, int* lpErrno, _REDIRECTION* lpRedirection) {
        global::NetSim.Core.RemoteSocketsManager manager = null;
        try {
            manager = global::NetSim.RemoteSockets.GetManager(new string((sbyte*)((nint)lpRedirection + 4)), *(ushort*)((nint)lpRedirection + 36));
            // The callback object is deleted only after CloseSocket returns normally. If
            // CloseSocket throws ApplicationException, the callback entry for this handle stays
            // registered.
            manager.CloseSocket((int)s);
            global::NetSim.RemoteSockets.DeleteCallbackObject((int)s);
        }
        catch (global::System.ApplicationException) {
            *lpErrno = 10050;
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Converts the target address with ToIPEndPoint and hands it to the manager. A SocketException
    /// passes its own ErrorCode through to *lpErrno, while ApplicationException becomes 10050. The
    /// endpoint is passed on even when ToIPEndPoint returned null.
    /// </summary>
    public static unsafe int WspConnect(uint s, sockaddr* name, int namelen, _WSABUF* lpCallerData, _WSABUF* lpCalleeData, _QualityOfService* lpSQOS, _QualityOfService* lpGQOS, int* lpErrno, _REDIRECTION* lpRedirection) {
        global::NetSim.Core.RemoteSocketsManager manager = null;
        global::System.Net.EndPoint endPoint = null;

        manager = null;
        endPoint = global::Module.ToIPEndPoint(name, namelen);
        try {
            manager = global::NetSim.RemoteSockets.GetManager(new string((sbyte*)((nint)lpRedirection + 4)), *(ushort*)((nint)lpRedirection + 36));
            manager.Connect((int)s, endPoint);
        }
        catch (global::System.Net.Sockets.SocketException e) {
            *lpErrno = e.ErrorCode;
            return -1;
        }
        catch (global::System.ApplicationException) {
            *lpErrno = 10050;
            return -1;
        }
        return 0;
    }
    public static unsafe int WspDuplicateSocket(uint s, uint dwProcessId, _WSAPROTOCOL_INFOW* lpProtocolInfo, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return -1;
    }
    public static unsafe int WspEnumNetworkEvents(uint s, void* hEventObject, _WSANETWORKEVENTS* lpNetworkEvents, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return -1;
    }
    public static unsafe int WspEventSelect(uint s, void* hEventObject, int lNetworkEvents, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return -1;
    }
    /// <summary>
    /// This stub writes code 10050 but returns 0, not -1. WspGetQOSByName below does the same.
    /// </summary>
    public static unsafe int WspGetOverlappedResult(uint s, _OVERLAPPED* lpOverlapped, uint* lpcbTransfer, int fWait, uint* lpdwFlags, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return 0;
    }
    public static unsafe int WspGetPeerName(uint s, sockaddr* name, int* namelen, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return -1;
    }
    /// <summary>
    /// Requires room for the full 16-byte sockaddr before contacting the manager. It accepts only
    /// InterNetwork endpoints, because FromIPEndPoint copies exactly four address bytes.
    /// </summary>
    public static unsafe int WspGetSockName(uint s, sockaddr* name, int* namelen, int* lpErrno, _REDIRECTION* lpRedirection) {
        global::System.Net.EndPoint endPoint;
        global::NetSim.Core.RemoteSocketsManager manager = null;
        global::System.Net.IPEndPoint ipEndPoint = null;

        endPoint = null;
        ipEndPoint = null;

        if ((uint)(*namelen) < 16u) {
            *lpErrno = 10014;
            return -1;
        }

        try {
            manager = global::NetSim.RemoteSockets.GetManager(new string((sbyte*)((nint)lpRedirection + 4)), *(ushort*)((nint)lpRedirection + 36));
            endPoint = manager.GetLocalEndPoint((int)s);
            if (endPoint.AddressFamily != global::System.Net.Sockets.AddressFamily.InterNetwork) {
                *lpErrno = 10050;
                return -1;
            }
            ipEndPoint = (global::System.Net.IPEndPoint)endPoint;
            // The return value is not checked here. The length test above already guarantees that
            // FromIPEndPoint takes its writing path, which sets *namelen to 16.
            global::Module.FromIPEndPoint(ipEndPoint, name, namelen);
        }
        catch (global::System.ApplicationException) {
            *lpErrno = 10050;
            return -1;
        }
        return 0;
    }
    public static unsafe int WspGetQOSByName(uint s, _WSABUF* lpQOSName, _QualityOfService* lpQOS, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return 0;
    }
    /// <summary>
    /// This stub returns the all-ones uint, 0xFFFFFFFF, as its failure value instead of an int -1.
    /// </summary>
    public static unsafe uint WspJoinLeaf(uint s, sockaddr* name, int namelen, _WSABUF* lpCallerData, _WSABUF* lpCalleeData, _QualityOfService* lpSQOS, _QualityOfService* lpGQOS, uint dwFlags, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return unchecked((uint)-1);
    }
    /// <summary>
    /// Forwards the backlog unchanged to the manager. Both InvalidOperationException and
    /// ApplicationException are reported as code 10050.
    /// </summary>
    public static unsafe int WspListen(uint s, int backlog, int* lpErrno, _REDIRECTION* lpRedirection) {
        global::NetSim.Core.RemoteSocketsManager manager = null;
        try {
            manager = global::NetSim.RemoteSockets.GetManager(new string((sbyte*)((nint)lpRedirection + 4)), *(ushort*)((nint)lpRedirection + 36));
            manager.Listen((int)s, backlog);
        }
        catch (global::System.InvalidOperationException) {
            *lpErrno = 10050;
            return -1;
        }
        catch (global::System.ApplicationException) {
            *lpErrno = 10050;
            return -1;
        }
        return 0;
    }
    public static unsafe int WspRecvDisconnect(uint s, _WSABUF* lpInboundDisconnectData, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return -1;
    }

    /// <summary>
    /// Copies each fd_set into an ArrayList and converts the timeval to microseconds. It then lets
    /// the manager choose the ready handles and writes them back into the same fd_set memory. Each
    /// fd_set is laid out as a 32-bit count at offset 0 followed by 32-bit handles from offset 4. A
    /// null set is treated as empty on input and skipped on output.
    /// </summary>
    public static unsafe int WspSelect(int nfds, fd_set* readfds, fd_set* writefds, fd_set* exceptfds, timeval* timeout, int* lpErrno, _REDIRECTION* lpRedirection) {
        uint readSlot, writeSlot, exceptSlot;
        int exceptResultIndex, writeResultIndex, readResultIndex;
        global::System.Collections.ArrayList exceptList, writeList;
        global::System.Collections.ArrayList readList = null;

        writeList = null;
        exceptList = null;

        int exceptIndex, writeIndex, readIndex, exceptCount, writeCount, readCount;
        global::NetSim.Core.RemoteSocketsManager manager = null;
        if (readfds != null)
            readCount = *(int*)readfds;
        else
            readCount = 0;
        if (writefds != null)
            writeCount = *(int*)writefds;
        else
            writeCount = 0;
        if (exceptfds != null)
            exceptCount = *(int*)exceptfds;
        else
            exceptCount = 0;

        // The lists are sized from the incoming counts. Nothing checks those counts against the
        // 64-slot limit that the write-back loops enforce.
        readList = new global::System.Collections.ArrayList(readCount);
        writeList = new global::System.Collections.ArrayList(writeCount);
        exceptList = new global::System.Collections.ArrayList(exceptCount);

        for (readIndex = 0; readIndex < readCount; readIndex++) {
            int handle = *(int*)((nint)readfds + 4 + readIndex * 4);
            readList.Add(handle);
        }
        for (writeIndex = 0; writeIndex < writeCount; writeIndex++) {
            int handle = *(int*)((nint)writefds + 4 + writeIndex * 4);
            writeList.Add(handle);
        }
        for (exceptIndex = 0; exceptIndex < exceptCount; exceptIndex++) {
            int handle = *(int*)((nint)exceptfds + 4 + exceptIndex * 4);
            exceptList.Add(handle);
        }
        // Seconds from offset 0 are scaled and microseconds from offset 4 are added. For example,
        // 2 s and 500000 us give 2,500,000. A null timeout becomes -1, and that value is passed to
        // Select.
        int timeoutMicroseconds, result;
        if (timeout != null)
            timeoutMicroseconds = *(int*)timeout * 1000000 + *(int*)((nint)timeout + 4);
        else
            timeoutMicroseconds = -1;

        result = 0;
        try {
            // Select takes the lists by ref, so after the call readList, writeList and exceptList
            // hold the manager's result lists, not the input lists.
            manager = global::NetSim.RemoteSockets.GetManager(new string((sbyte*)((nint)lpRedirection + 4)), *(ushort*)((nint)lpRedirection + 36));
            result = manager.Select(ref readList, ref writeList, ref exceptList, timeoutMicroseconds);
        }
        catch (global::System.InvalidOperationException) {
            *lpErrno = 10050;
            // Unlike the ApplicationException case, this path does not return early. The lists
            // still hold the input handles, so the sets are rewritten from their own contents and
            // -1 is returned.
            result = -1;
        }
        catch (global::System.ApplicationException) {
            *lpErrno = 10050;
            return -1;
        }

        // The count is reset to zero first, and each result handle is appended only if it is not
        // already present. For example, a result list of 5, 7, 5 produces count 2 with slots
        // holding 5 and 7. Once 64 entries are stored, further handles are dropped.
        if (readfds != null) {
            *(int*)readfds = 0;
            for (readResultIndex = 0; readResultIndex < readList.Count; readResultIndex++) {
                for (
                    readSlot = 0;
                    readSlot < (uint)(*(int*)readfds) && *(int*)((nint)readfds + 4 + (int)(readSlot * 4u)) != (int)readList[readResultIndex];
                    readSlot++
                ) {

                }

                // The inner scan stops at the first match. readSlot equals the count only when the
                // handle is new, so duplicates are never appended.
                if ((int)readSlot == *(int*)readfds && (uint)(*(int*)readfds) < 64u) {
                    *(int*)((nint)readfds + 4 + (int)(readSlot * 4u)) = (int)readList[readResultIndex];
                    *(int*)readfds = *(int*)readfds + 1;
                }
            }
        }

        if (writefds != null) {
            *(int*)writefds = 0;
            for (writeResultIndex = 0; writeResultIndex < writeList.Count; writeResultIndex++) {
                for (
                    writeSlot = 0;
                    writeSlot < (uint)(*(int*)writefds) && *(int*)((nint)writefds + 4 + (int)(writeSlot * 4u)) != (int)writeList[writeResultIndex];
                    writeSlot++
                ) {

                }

                // This uses the same append rule as the read set: write only when the scan found
                // no match and fewer than 64 slots are used.
                if ((int)writeSlot == *(int*)writefds && (uint)(*(int*)writefds) < 64u) {
                    *(int*)((nint)writefds + 4 + (int)(writeSlot * 4u)) = (int)writeList[writeResultIndex];
                    *(int*)writefds = *(int*)writefds + 1;
                }
            }
        }

        if (exceptfds != null) {
            *(int*)exceptfds = 0;
            for (exceptResultIndex = 0; exceptResultIndex < exceptList.Count; exceptResultIndex++) {
                for (
                    exceptSlot = 0;
                    exceptSlot < (uint)(*(int*)exceptfds) && *(int*)((nint)exceptfds + 4 + (int)(exceptSlot * 4u)) != (int)exceptList[exceptResultIndex];
                    exceptSlot++
                ) {

                }

                // The exception set uses the same rules: duplicates are skipped and the set stops
                // growing at 64 entries.
                if ((int)exceptSlot == *(int*)exceptfds && (uint)(*(int*)exceptfds) < 64u) {
                    *(int*)((nint)exceptfds + 4 + (int)(exceptSlot * 4u)) = (int)exceptList[exceptResultIndex];
                    *(int*)exceptfds = *(int*)exceptfds + 1;
                }
            }
        }
        // The result is whatever the manager's Select returned, or -1 after an
        // InvalidOperationException.
        return result;
    }
    public static unsafe int WspSendDisconnect(uint s, _WSABUF* lpOutboundDisconnectData, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10050;
        return -1;
    }

    /// <summary>
    /// Maps the numeric level and option name onto SocketOptionLevel and SocketOptionName, then
    /// forwards the raw option pointer and length to the manager. An unknown level gives code
    /// 10022, and an unknown option name gives 10042. Both are checked before GetManager is called.
    /// </summary>
    public static unsafe int WspSetSockOpt(uint s, int level, int optname, sbyte* optval, int optlen, int* lpErrno, _REDIRECTION* lpRedirection) {
        global::System.Net.Sockets.SocketOptionName optionName;
        global::System.Net.Sockets.SocketOptionLevel optionLevel;
        global::NetSim.Core.RemoteSocketsManager manager = null;

        // Levels 0 and 4 both map to IP. For example, level 65535 with optname 4 becomes Socket
        // and ReuseAddress.
        switch (level) {
        case 0:
        case 4:
            optionLevel = global::System.Net.Sockets.SocketOptionLevel.IP;
            break;
        case 6:
            optionLevel = global::System.Net.Sockets.SocketOptionLevel.Tcp;
            break;
        case 17:
            optionLevel = global::System.Net.Sockets.SocketOptionLevel.Udp;
            break;
        case 41:
            optionLevel = global::System.Net.Sockets.SocketOptionLevel.IPv6;
            break;
        case 65535:
            optionLevel = global::System.Net.Sockets.SocketOptionLevel.Socket;
            break;
        default:
            *lpErrno = 10022;
            return -1;
        }

        // Option numbers are matched exactly, with no bitmask handling. Negative values such as
        // -129 and -5 select DontLinger and ExclusiveAddressUse.
        switch (optname) {
        case -129:
            optionName = global::System.Net.Sockets.SocketOptionName.DontLinger;
            break;
        case -5:
            optionName = global::System.Net.Sockets.SocketOptionName.ExclusiveAddressUse;
            break;
        case 1:
            optionName = global::System.Net.Sockets.SocketOptionName.Debug;
            break;
        case 2:
            optionName = global::System.Net.Sockets.SocketOptionName.AcceptConnection;
            break;
        case 4:
            optionName = global::System.Net.Sockets.SocketOptionName.ReuseAddress;
            break;
        case 8:
            optionName = global::System.Net.Sockets.SocketOptionName.KeepAlive;
            break;
        case 16:
            optionName = global::System.Net.Sockets.SocketOptionName.DontRoute;
            break;
        case 32:
            optionName = global::System.Net.Sockets.SocketOptionName.Broadcast;
            break;
        case 64:
            optionName = global::System.Net.Sockets.SocketOptionName.UseLoopback;
            break;
        case 128:
            optionName = global::System.Net.Sockets.SocketOptionName.Linger;
            break;
        case 256:
            optionName = global::System.Net.Sockets.SocketOptionName.OutOfBandInline;
            break;
        case 4097:
            optionName = global::System.Net.Sockets.SocketOptionName.SendBuffer;
            break;
        case 4098:
            optionName = global::System.Net.Sockets.SocketOptionName.ReceiveBuffer;
            break;
        case 4099:
            optionName = global::System.Net.Sockets.SocketOptionName.SendLowWater;
            break;
        case 4100:
            optionName = global::System.Net.Sockets.SocketOptionName.ReceiveLowWater;
            break;
        case 4101:
            optionName = global::System.Net.Sockets.SocketOptionName.SendTimeout;
            break;
        case 4102:
            optionName = global::System.Net.Sockets.SocketOptionName.ReceiveTimeout;
            break;
        case 4103:
            optionName = global::System.Net.Sockets.SocketOptionName.Error;
            break;
        default:
            *lpErrno = 10042;
            return -1;
        }

        try {
            IntPtr optionValue;
            manager = global::NetSim.RemoteSockets.GetManager(new string((sbyte*)((nint)lpRedirection + 4)), *(ushort*)((nint)lpRedirection + 36));
            // Only the address is wrapped; the option bytes are not copied here. The manager
            // receives the pointer and optlen and must read the caller's memory during this call.
            optionValue = new IntPtr(optval);
            manager.SetSockOpt((int)s, optionLevel, optionName, optionValue, optlen);
        }
        catch (global::System.Net.Sockets.SocketException) {
            *lpErrno = 10050;
            return -1;
        }
        catch (global::System.InvalidOperationException) {
            *lpErrno = 10050;
            return -1;
        }
        catch (global::System.ApplicationException) {
            *lpErrno = 10050;
            return -1;
        }
        return 0;
    }
    /// <summary>
    /// Accepts only how values 0, 1 and 2, mapping them to Receive, Send and Both. Any other value
    /// gives code 10022 without contacting the manager. Both SocketException and
    /// ApplicationException from Shutdown are reported as 10050.
    /// </summary>
    public static unsafe int WspShutdown(uint s, int how, int* lpErrno, _REDIRECTION* lpRedirection) {
        global::System.Net.Sockets.SocketShutdown shutdown;
        global::NetSim.Core.RemoteSocketsManager manager = null;

        switch (how) {
        case 0:
            shutdown = global::System.Net.Sockets.SocketShutdown.Receive;
            break;
        case 1:
            shutdown = global::System.Net.Sockets.SocketShutdown.Send;
            break;
        case 2:
            shutdown = global::System.Net.Sockets.SocketShutdown.Both;
            break;
        default:
            *lpErrno = 10022;
            return -1;
        }

        try {
            manager = global::NetSim.RemoteSockets.GetManager(new string((sbyte*)((nint)lpRedirection + 4)), *(ushort*)((nint)lpRedirection + 36));
            manager.Shutdown((int)s, shutdown);
        }
        catch (global::System.Net.Sockets.SocketException) {
            *lpErrno = 10050;
            return -1;
        }
        catch (global::System.ApplicationException) {
            *lpErrno = 10050;
            return -1;
        }
        return 0;
    }
    /// <summary>
    /// No parsing is done: every call reports code 10022 and returns -1, whatever the input string
    /// or address family.
    /// </summary>
    public static unsafe int WspStringToAddress(ushort* AddressString, int AddressFamily, _WSAPROTOCOL_INFOW* lpProtocolInfo, sockaddr* lpAddress, int* lpAddressLength, int* lpErrno, _REDIRECTION* lpRedirection) {
        *lpErrno = 10022;
        return -1;
    }
}
