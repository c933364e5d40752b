using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// Progress for work that nobody watches: steps and texts go nowhere, only abort is kept.
/// </summary>
public class BreezeProgressImpl : IBreezeProgress
{
    private CancellationTokenSource _cts = new();

    public static IBreezeProgress CreateEmpty() => new BreezeProgressImpl();

    public string InfoText { get; set; } = "";

    public CancellationToken Token => _cts.Token;

    public void Abort() => _cts.Cancel();

    public bool IsAborted() => _cts.IsCancellationRequested;

    /// <summary>
    /// Starts a new run, which clears an earlier abort as the event progress does.
    /// </summary>
    public void SetMaximumAndReset(int maximum)
    {
        _cts.Dispose();
        _cts = new CancellationTokenSource();
    }

    public void IncStep(int step = 1)
    {
    }

    public void IncStepGroup()
    {
    }

    public void Finished()
    {
    }

    public void GroupFinished()
    {
    }

    public void SetIndeterminate(bool indeterminate)
    {
    }
}
