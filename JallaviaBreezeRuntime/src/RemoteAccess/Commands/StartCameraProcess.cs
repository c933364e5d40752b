using System;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.ZalneTia;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

/// <summary>
/// Start a camera process, such as calibration.
/// </summary>
public class StartCameraProcess : CommandDelayedResult
{
    private enum ProcessName
    {
        TelopsStartCalibration
    }
    
    /// <summary>
    /// Executes the command to start a camera process based on the given process name
    /// </summary>
    /// <param name="arguments">Arguments to the command</param>
    /// <param name="runtime">Runtime to execute the command on</param>
    /// <returns>CommandResult with the result of the command</returns>
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var camera = runtime.GetCameraFromArguments(arguments);
        // An unknown process name throws from Enum.Parse, before the camera check is reached.
        var processName = Enum.Parse<ProcessName>(arguments.GetValueOrThrowException("ProcessName"));
        switch (processName)
        {
            // The calibration case only applies to Telops cameras; on any other camera it falls
            // through to the error.
            case ProcessName.TelopsStartCalibration when camera is ZalneTiaTelopsCamera telopsCamera:
                telopsCamera.PerformCalibration(arguments.ProgressManager);
                break;
            default:
                throw new CodedException(CodedMessage.StartCameraProcessError.AddCameraId(camera.CameraId), processName.ToString());
        }
        return new CommandResult();
    }
}
