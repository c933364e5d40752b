/*
 * Looks up a production camera type by the DeviceName argument, calls its GetLenses method through
 * reflection, and returns the lens names joined by semicolons.
 */
using System;
using System.Linq;
using System.Reflection;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class GetCameraLenses : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        string deviceName = arguments.GetValueOrThrowException("DeviceName");
        
        var type = CameraTypes.ProductionCameraTypes.FirstOrDefault(d => d.Name == deviceName);
        if (type == null)
            throw new CodedException($"Cannot find camera type \"{deviceName}\"");

        // Only public methods are found, and the null target below requires the method to be
        // static.
        var method = type.GetMethod("GetLenses");
        if (method == null)
            throw new NotImplementedException($"Static method \"GetLenses\" is not implemented for camera {type.Name}");

        string[] lenses = (string[])method.Invoke(null, new object[] { arguments });
        // Lenses {"A","B"} become "A;B".
        return new CommandResult(string.Join(";", lenses), true);
    }
}
