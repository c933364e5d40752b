using System.Runtime.ExceptionServices;

namespace Jallavia.Breeze.Api.Util.Threads;

/// <summary>
/// A background thread whose exception is handed to the owner: the callback sees it first, and
/// if the callback does not handle it, the owner's next check rethrows it.
/// </summary>
public class ExceptionHandlingThread
{
    /// <summary>
    /// Returns true when the exception is handled and must not be rethrown to the owner.
    /// </summary>
    public delegate bool ThreadExceptionCallback(Exception exception);

    private readonly Thread _thread;
    private volatile Exception? _exception;

    public ExceptionHandlingThread(string name, Action action, ThreadExceptionCallback exceptionCallback)
    {
        _thread = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (!exceptionCallback(e))
                {
                    _exception = e;
                }
            }
        })
        {
            Name = name,
            IsBackground = true
        };
    }

    public void Start() => _thread.Start();

    public void ThrowIfExceptionHasOccurred()
    {
        if (_exception is { } exception)
        {
            ExceptionDispatchInfo.Throw(exception);
        }
    }

    public void JoinOrThrow()
    {
        _thread.Join();
        ThrowIfExceptionHasOccurred();
    }
}
