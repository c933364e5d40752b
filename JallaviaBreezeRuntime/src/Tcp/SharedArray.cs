/*
 * Wraps a byte array with a reference count so one buffer can back several queued sends, and
 * returns it to the shared ArrayPool when the count reaches zero.
 */
using System.Buffers;

namespace Jallavia.Breeze.Runtime.Tcp;

public class SharedArray(byte[] array, int initialRefCount) : IDisposable
{
    public byte[] Array { get; } = array;
    /// <summary>
    /// True once at most one holder remains, for example a count of 1 before its last Dispose.
    /// </summary>
    public bool ShouldReturnData => RefCount <= 1;
    protected int RefCount = initialRefCount;

    public virtual void Dispose()
    {
        // With an initial count of 1, the first Dispose returns the array, and later calls don't
        // return it again.
        if (--RefCount == 0)
        { // Default array pool does pooling mechanism
            ArrayPool<byte>.Shared.Return(Array);
        }
    }
}
