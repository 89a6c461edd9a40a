
/*
 * Defines per-call records that hold the raw WSA argument pointers for a send or receive, together
 * with a semaphore a caller can block on. Each context creates its own semaphore when constructed,
 * starting unsignaled. Callbacks has no members beyond an empty constructor.
 */
namespace NetSim
{
    #region SendContext and RecvContext Definitions
    public class SendContext
    {
        #region Public Fields
        public unsafe _WSABUF* lpBuffers;
        public uint dwBufferCount;
        public unsafe uint* lpNumberOfBytesSent;
        public uint dwFlags;
        public unsafe _OVERLAPPED* lpOverlapped;
        public unsafe _WSATHREADID* lpThreadId;
        public unsafe int* lpErrno;
        public unsafe void* waitForCompletion;
        #endregion Public Fields

        #region Constructors and Destructor
        public unsafe SendContext()
        {
            // Initial count 0 and maximum 1: a wait blocks until one release, and a second release
            // before any wait would exceed the maximum.
            waitForCompletion = Module.CreateSemaphoreA(null, 0, 1, null);
        }
        #endregion Constructors and Destructor

        #region Public Methods
        public override unsafe int GetHashCode()
        {
            // The hash is the buffer array's address truncated to int, so two contexts over the
            // same lpBuffers hash alike; before lpBuffers is set it is 0.
            return (int)this.lpBuffers;
        }
        #endregion Public Methods
    }

    public class RecvContext
    {
        #region Public Fields
        public unsafe _WSABUF* lpBuffers;
        public uint dwBufferCount;
        public unsafe uint* lpNumberOfBytesRecvd;
        public unsafe uint* lpFlags;
        public unsafe _OVERLAPPED* lpOverlapped;
        public unsafe _WSATHREADID* lpThreadId;
        public unsafe int* lpErrno;
        public unsafe void* waitForData;
        #endregion Public Fields

        #region Constructors and Destructor
        public unsafe RecvContext()
        {
            // Same zero-initial, single-count semaphore as SendContext's waitForCompletion.
            waitForData = Module.CreateSemaphoreA(null, 0, 1, null);
        }
        #endregion Constructors and Destructor

        #region Public Methods
        public override unsafe int GetHashCode()
        {
            // Hashes by buffer address, as in SendContext.
            return (int)this.lpBuffers;
        }
        #endregion Public Methods
    }

    public class Callbacks
    {
        #region Constructors and Destructor
        public Callbacks()
        {
        }
        #endregion Constructors and Destructor
    }
    #endregion SendContext and RecvContext Definitions
}
