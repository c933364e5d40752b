using System.Collections.Concurrent;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// Bounded queue between a producer that must never wait (a camera) and a consumer that waits for
/// items, with a pool of reusable items beside it. Items that overflow or are cleared are dropped,
/// not pooled, since they were not reset for reuse.
/// </summary>
public class RtOverflowQueue<T>
{
    private readonly BlockingCollection<T> _queue = new(new ConcurrentQueue<T>());
    private readonly RtConcurrentQueue<T> _reuse;
    private readonly int _capacity;
    private readonly object _addLock = new();

    public RtOverflowQueue(RtConcurrentQueue<T> reuse, int capacity)
    {
        _reuse = reuse;
        _capacity = capacity;
    }

    public RtOverflowQueue(int capacity, Func<T> create) : this(new RtConcurrentQueue<T>(capacity, create), capacity)
    {
    }

    public int Count => _queue.Count;

    public bool IsCompleted => _queue.IsCompleted;

    /// <summary>
    /// Never blocks. On a full queue the new item is dropped, or with dropOldest the oldest queued
    /// item is dropped to make room for it; both return false. Throws InvalidOperationException
    /// after CompleteAdding.
    /// </summary>
    public bool Add(T item, bool dropOldest = false)
    {
        lock (_addLock)
        {
            if (_queue.IsAddingCompleted)
            {
                throw new InvalidOperationException("The queue does not accept items after CompleteAdding");
            }

            if (_queue.Count < _capacity)
            {
                _queue.Add(item);
                return true;
            }

            if (dropOldest)
            {
                _queue.TryTake(out _);
                _queue.Add(item);
            }

            return false;
        }
    }

    /// <summary>
    /// Waits for the next item; throws InvalidOperationException once the queue is completed and
    /// empty.
    /// </summary>
    public T TakeAndWait() => _queue.Take();

    public void CompleteAdding() => _queue.CompleteAdding();

    public void Clear()
    {
        while (_queue.TryTake(out _))
        {
        }
    }

    public void EnsureReuseIsFull() => _reuse.EnsureAtCapacity();

    public T DequeueReuseOrCreate() => _reuse.DequeueOrCreate();

    /// <summary>
    /// The pool was filled by EnsureReuseIsFull; should it be empty, a new item is created.
    /// </summary>
    public T DequeueReuse() => _reuse.DequeueOrCreate();

    public void AddReuse(T item) => _reuse.Add(item);
}
