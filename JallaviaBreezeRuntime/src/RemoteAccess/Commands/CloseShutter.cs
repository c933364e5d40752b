/*
 * Remote command that closes the shutter of the camera chosen by the command arguments and returns
 * an empty result.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class CloseShutter : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            runtime.CloseShutter(runtime.GetCameraFromArguments(arguments));

            return new CommandResult();
        }
    }
}
