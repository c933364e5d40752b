using System.Collections.Concurrent;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// Pool of reusable items: it keeps at most capacity idle items and creates a new one when empty.
/// </summary>
public class RtConcurrentQueue<T> : IDisposable
{
    private readonly ConcurrentQueue<T> _items = new();
    private readonly int _capacity;
    private readonly Func<T> _create;
    private volatile bool _addingCompleted;

    public RtConcurrentQueue(int capacity, Func<T> create)
    {
        _capacity = capacity;
        _create = create;
    }

    public int Count => _items.Count;

    /// <summary>
    /// Null items, items beyond the capacity and items returned after CompleteAdding are dropped.
    /// </summary>
    public void Add(T item)
    {
        if (item is not null && !_addingCompleted && _items.Count < _capacity)
        {
            _items.Enqueue(item);
        }
    }

    public T DequeueOrCreate() => _items.TryDequeue(out var item) ? item : _create();

    public void EnsureAtCapacity()
    {
        while (!_addingCompleted && _items.Count < _capacity)
        {
            _items.Enqueue(_create());
        }
    }

    public void Clear() => _items.Clear();

    public void CompleteAdding() => _addingCompleted = true;

    public void Dispose()
    {
        CompleteAdding();
        Clear();
    }
}
