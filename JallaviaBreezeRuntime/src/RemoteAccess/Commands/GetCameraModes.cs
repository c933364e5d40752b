/*
 * Remote command that lists the modes of a production camera type, which it finds by the class
 * name given in DeviceName.
 */
using System;
using System.Linq;
using System.Reflection;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetCameraModes : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var deviceName = arguments.GetValueOrThrowException("DeviceName");
            var type = CameraTypes.ProductionCameraTypes.FirstOrDefault(d => d.Name == deviceName);
            if (type == null) throw new CodedException("Cannot find camera type \"" + deviceName + "\"");

            // GetModes is looked up by reflection and invoked as a static method with the
            // arguments. Its string array is joined with semicolons, so {"A","B"} gives "A;B".
            var m = type.GetMethod("GetModes");
            if (m == null)
                throw new NotImplementedException("Static method \"GetModes\" is not implemented for camera " + type.Name);
            var s = (string[])m.Invoke(null, new object[] { arguments });
            return new CommandResult(string.Join(";", s));
        }
    }
}
