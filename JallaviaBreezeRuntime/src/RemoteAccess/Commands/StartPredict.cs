/*
 * Starts prediction on the loaded workflow's camera with the parsed frame counts and an optional
 * SystemTime. When line or object broadcasting is turned off, a no-op delegate takes its place.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class StartPredict : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        int[] framesToCapture = FrameCount.Parse(arguments);
        bool sendPredictionLines = arguments.GetValue("SendPredictionLines", true);
        bool sendPredictionObjects = arguments.GetValue("SendPredictionObjects", true);
        // IncludeObjectShape defaults to false here, while Scan defaults it to true.
        bool includeObjectShape = arguments.GetValue("IncludeObjectShape", false);
        if (runtime.WorkflowInfo == null)
        {
            // All arguments are parsed before this check, so parse errors surface ahead of the
            // missing-workflow error.
            throw new Exception("No workflow has been loaded");
        }
        
        var systemTime = arguments.GetValueOrNull("SystemTime");
        
        runtime.StartPredict(sendPredictionLines ? runtime.BroadcastPredictionLines : delegate (List<BasePredictionLine> _, PixelLineWithTimestamp _) { },
            sendPredictionObjects ? runtime.BroadcastPredictionObject : delegate (PredictionObject _) { },
            runtime.WorkflowInfo!.Camera, framesToCapture, includeObjectShape, null, systemTime);
        return new CommandResult();
    }
}
