namespace Jallavia.Breeze.Runtime.Tcp;

/// <summary>
/// Sole owner of a disposable: Dispose disposes it unless it was handed over to a new owner
/// first. Borrowed references stay usable as long as some owner keeps the object.
/// </summary>
public sealed class OwnedDisposable<T> : IDisposable where T : class, IDisposable
{
    private T? _value;

    public OwnedDisposable(Func<T> create)
    {
        _value = create();
    }

    public OwnedDisposable(IMovedDisposable<T> moved)
    {
        _value = moved.Adopt();
    }

    public T Borrow() => _value ?? throw new InvalidOperationException($"{typeof(T).Name} was handed over or disposed");

    /// <summary>
    /// After this, the object is no longer this owner's: Dispose leaves it alone and Borrow throws.
    /// </summary>
    public IMovedDisposable<T> HandOver()
    {
        var moved = new Moved(Borrow());
        _value = null;
        return moved;
    }

    public void Dispose()
    {
        var value = _value;
        _value = null;
        value?.Dispose();
    }

    private sealed class Moved(T value) : IMovedDisposable<T>
    {
        private T? _value = value;

        public T Adopt() => Interlocked.Exchange(ref _value, null) ?? throw new InvalidOperationException($"{typeof(T).Name} was already adopted");
    }
}
