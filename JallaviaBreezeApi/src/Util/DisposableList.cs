namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Owns the items added to it and disposes them together, the last added first.
    /// </summary>
    public class DisposableList<T> : List<T>, IDisposable where T : IDisposable
    {
        public void Dispose()
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                this[i]?.Dispose();
            }
            Clear();
        }
    }
}
