/*
 * Remote command that reports the range settings of a named camera value as available;min;max;inc.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    public class GetPropertyDataSettings : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var camera = runtime.GetCameraFromArguments(arguments);
            // A camera without IGen settings gets an empty result, while a name that has no
            // settings gets "false;;;", which keeps the four fields.
            if (!camera.HasIGenSettings)
            {
                return new CommandResult();
            }
            var name = arguments.GetValueOrThrowException("Name");
            var settings = camera.GetDataTypeSettings(name);
            if (settings == null)
            {
                return new CommandResult("false;;;");
            }
            return new CommandResult($"{settings.Available};{settings.Min};{settings.Max};{settings.Inc}");
        }
    }
}
