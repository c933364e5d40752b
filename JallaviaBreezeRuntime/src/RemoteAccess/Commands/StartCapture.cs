/*
 * Starts raw frame capture on the camera named in the arguments. If the camera is already
 * capturing, the old capture is stopped when the camera is flagged to stop; otherwise an error
 * result is returned. Waits can be disabled for this capture, and frames can be broadcast
 * converted to RGB.
 */
using System;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Runtime.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class StartCapture : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        ICamera camera = runtime.GetCameraFromArguments(arguments);
        if (camera.IsCapturing())
        {
            if (camera.ShouldStopCapture)
            {
                camera.StopCapture();
            }
            else
            {
                return new CommandResult(new CodedMessage(CodedMessage.GeneralCommandError, "Camera is already capturing"));
            }
        }
        
        // A count of -1 is the default when NumberOfFrames is missing.
        int numberOfFrames = arguments.GetValue("NumberOfFrames", -1);
        string? folder = arguments.GetValue("Folder");
        bool captureAsRgb = arguments.GetValueBool("CaptureAsRgb", false);
        bool disableWaits = arguments.GetValueBool("DisableWaits", false);
        
        if (disableWaits)
        {
            camera.DisableWaits();
        }

        // Raw pixel lines are broadcast by default. With CaptureAsRgb, an RgbHandler built from
        // the camera's geometry, signal range and bands does the broadcasting instead.
        Action<PixelLineWithTimestamp> broadcastFrame = runtime.BroadcastRawPixelLine;
        if (captureAsRgb)
        {
            RgbHandler rgbHandler = new (camera.ImageWidth, camera.ImageHeight, (int)camera.MaxSignal, camera.Interleave, 
                camera.DataSize, RgbBands.FromCamera(camera), runtime.Broadcast);
            broadcastFrame = rgbHandler.BroadcastRgbPixelLine;
        }
        
        runtime.StartCapture(camera, numberOfFrames, folder, broadcastFrame, () =>
        {
            // The completion callback turns waits back on only when this command turned them off.
            if (disableWaits)
            {
                camera.EnableWaits();
            }
        });
        return new CommandResult();
    }
}
