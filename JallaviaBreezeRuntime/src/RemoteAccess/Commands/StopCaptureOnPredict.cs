/*
 * Calls runtime.StopCapturePixelLine, ignores all arguments and returns an empty result.
 */
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class StopCaptureOnPredict : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        runtime.StopCapturePixelLine();
        return new CommandResult();
    }
}
