/*
 * Progress reporting with step counts, step groups, an indeterminate mode, abort state and a
 * cancellation token.
 */
namespace Jallavia.Hardware.Device.Util;

public interface IBreezeProgress
{
    string InfoText { get; set; }
    void Abort();
    void SetMaximumAndReset(int maximum);
    void IncStep(int step = 1);
    void IncStepGroup();
    void Finished();
    void GroupFinished();
    bool IsAborted();
    void SetIndeterminate(bool indeterminate);
    
    CancellationToken Token { get; }
}
