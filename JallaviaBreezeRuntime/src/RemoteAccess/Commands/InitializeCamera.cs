/*
 * Runs the camera initialization command. The runtime sets up a camera from the command arguments,
 * and the cacheable result reports only that camera's device name as a JSON object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class InitializeCamera : CommandDelayedResult
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var camera = runtime.InitializeCamera(arguments);
        return new CommandResult(
            new CameraSetup
            {
                DeviceName = camera.DeviceName,
            }.ToJson(), cacheable: true);
    }

    public class CameraSetup
    {
        public string DeviceName { get; set; }

        public string ToJson(bool indented = false)
        {
            // System.Text.Json keeps property names as written, so the key is DeviceName; output
            // is compact unless indentation is asked for.
            return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = indented });
        }
    }
}
