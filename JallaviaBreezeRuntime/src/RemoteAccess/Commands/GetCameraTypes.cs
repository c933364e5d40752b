/*
 * Remote command that lists the available devices for one production camera type, chosen by its
 * class name in DeviceName. It finds the type's static GetAvailableDevices method by reflection
 * and invokes it with the command arguments. The returned CameraTypeItem array is serialized to
 * JSON, and any failure inside the call is logged and rethrown as a coded exception.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Jallavia.Breeze.Api.ErrorHandling;
using NLog;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Hardware.Basler;
using Jallavia.Hardware.Cubert;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.IDS;
using Jallavia.Hardware.PhotonFocus;
using Jallavia.Hardware.Jallavia;
using Jallavia.Hardware.Qtechnology;
using Jallavia.Hardware.Resonon;
using Jallavia.Hardware.Sony;
using Jallavia.Hardware.Dorvolor;
using Jallavia.Hardware.Teledyne;
using Jallavia.Hardware.Unispectral;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetCameraTypes : Command
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var deviceName = arguments.GetValueOrThrowException("DeviceName");
            // Get class type with name deviceName
            var type = CameraTypes.ProductionCameraTypes.FirstOrDefault(d => d.Name == deviceName);
            if (type == null) throw new CodedException("Cannot find camera type \"" + deviceName + "\"");

            // Invoke method sure the method exists
            var m = type.GetMethod("GetAvailableDevices");
            // A missing method throws here, before the try block, so it reaches the caller
            // unwrapped.
            if (m == null)
                throw new NotImplementedException("Static method \"GetAvailableDevices\" is not implemented for camera " + type.Name);
            try
            {
                var c = (CameraTypeItem[])m.Invoke(null, new object[] { arguments });
                // A null or empty array yields the literal "[]", so callers always receive a JSON
                // array.
                if (c == null || c.Length == 0) return new CommandResult("[]"); // Return empty array if null or empty

                return new CommandResult(JsonSerializer.Serialize(c));
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the invoked method, so the inner
                // exception's message is preferred when one exists.
                Logger.Error(e, "Error getting camera types");
                throw new CodedException("Error getting camera types for \"" + deviceName + "\": " + (e.InnerException ?? e).Message);
            }
        }
    }
}
