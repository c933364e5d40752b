/*
 * Stops capture on the camera from the arguments through the static Runtime.StopCapture. It uses
 * the progress token, or CancellationToken.None when there is no progress manager.
 */
using System.Threading;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class StopCapture : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        Runtime.StopCapture(runtime.GetCameraFromArguments(arguments), arguments.ProgressManager?.Token ?? CancellationToken.None);
        return new CommandResult();
    }
}
