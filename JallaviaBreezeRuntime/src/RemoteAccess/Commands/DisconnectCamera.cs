/*
 * Remote command that disconnects the camera whose id a static Runtime helper reads from the
 * arguments, returning an empty result.
 */
using Jallavia.Hardware.Device;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class DisconnectCamera : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            runtime.DisconnectCamera(Runtime.GetCameraIdFromArguments(arguments));

            return new CommandResult();
        }
    }
}
