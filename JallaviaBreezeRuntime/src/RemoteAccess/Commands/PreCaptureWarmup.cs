/*
 * Leaves the warmup entirely to the runtime and returns its command result unchanged.
 */
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class PreCaptureWarmup : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        return runtime.PreCaptureWarmup(arguments);
    }
}
