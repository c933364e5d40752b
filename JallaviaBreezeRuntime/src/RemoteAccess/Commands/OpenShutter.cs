/*
 * Opens the shutter of the camera that the runtime resolves from the arguments, and returns an
 * empty cacheable result.
 */
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class OpenShutter : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        runtime.OpenShutter(runtime.GetCameraFromArguments(arguments));
        return new CommandResult(cacheable: true);
    }
}
