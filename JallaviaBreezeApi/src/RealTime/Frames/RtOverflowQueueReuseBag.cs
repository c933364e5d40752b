using System.Collections.Concurrent;
using Jallavia.Breeze.Api.ErrorHandling;
using NLog;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// Non-blocking queue of at most capacity items with a pool of reusable items beside it. When the
/// queue is full the oldest item is dropped; dropped and cleared items are not pooled, since they
/// were not reset for reuse.
/// </summary>
public class RtOverflowQueueReuseBag<T>
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly ConcurrentQueue<T> _queue = new();
    private readonly RtConcurrentQueue<T> _reuse;
    private readonly int _capacity;

    public RtOverflowQueueReuseBag(int capacity, Func<T> create)
    {
        _capacity = capacity;
        _reuse = new RtConcurrentQueue<T>(capacity, create);
    }

    public int Count => _queue.Count;

    public void AddCheckCapacity(T item)
    {
        if (_queue.Count >= _capacity && _queue.TryDequeue(out _))
        {
            Logger.WarnDebounced($"Queue of {typeof(T).Name} full ({_capacity}), oldest dropped", $"{nameof(RtOverflowQueueReuseBag<T>)}<{typeof(T).Name}>");
        }

        _queue.Enqueue(item);
    }

    public bool TryDequeue(out T item) => _queue.TryDequeue(out item!);

    public void ClearQueue() => _queue.Clear();

    public void EnsureReuseIsFull() => _reuse.EnsureAtCapacity();

    public T DequeueReuseOrCreate() => _reuse.DequeueOrCreate();

    public void AddReuse(T item) => _reuse.Add(item);
}
