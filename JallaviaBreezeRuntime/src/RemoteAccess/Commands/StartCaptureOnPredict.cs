/*
 * Reads the Name folder, MaxFrameCount and the Object, PredictionRaw and Thumbnail flags through
 * GetValueOrDefault. It passes them to the runtime to capture prediction output.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class StartCaptureOnPredict : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var folder = arguments.GetValueOrDefault<string>("Name");
        var maxFrameCount = arguments.GetValueOrDefault<int>("MaxFrameCount");
        var captureObject = arguments.GetValueOrDefault<bool>("Object");
        var capturePredictionRaw = arguments.GetValueOrDefault<bool>("PredictionRaw");
        var captureThumbnail = arguments.GetValueOrDefault<bool>("Thumbnail");
        runtime.StartCaptureOnPredict(folder, maxFrameCount, captureObject, capturePredictionRaw, captureThumbnail);
        return new CommandResult();
    }
}
