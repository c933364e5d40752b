namespace Jallavia.Breeze.Runtime.Tcp;

/// <summary>
/// A disposable on its way from one owner to the next; the new owner takes it with Adopt.
/// </summary>
public interface IMovedDisposable<out T> where T : class, IDisposable
{
    /// <summary>
    /// Returns the object once; from then on the caller must dispose it.
    /// </summary>
    T Adopt();
}
