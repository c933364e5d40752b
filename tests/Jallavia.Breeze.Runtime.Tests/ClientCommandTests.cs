using System.Text.Json;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.Tests;

public class ClientCommandTests
{
    [Fact]
    public void WholeRequestLinesReadIntoTheCommandObjects()
    {
        var dark = JsonSerializer.Deserialize<TakeDarkReferenceCommand>("""
            {"Command":"TakeDarkReference","Id":"3","CameraId":1,"Action":"LoadAndSet","Type":"Dark",
             "ReferencePath":"/data/dark.raw","MaxSignal":4095,"IntegrationTime":2.5,"AutoChangeState":true,"Progress":true}
            """)!;
        Assert.Equal((1, "LoadAndSet", "Dark", "/data/dark.raw"), (dark.CameraId, dark.Action, dark.Type, dark.ReferencePath));
        Assert.Equal((4095f, 2.5f, true, true), (dark.MaxSignal, dark.IntegrationTime, dark.AutoChangeState, dark.Progress));

        var apply = JsonSerializer.Deserialize<ApplyChangesCommand>("""
            {"Command":"ApplyChanges","Id":"4","XmlFile":"w.xml","Files":["a.raw","b.raw"],"OutputFolder":"out","UpdateThumbnails":false}
            """)!;
        Assert.Equal(["a.raw", "b.raw"], apply.Files);
        Assert.Equal((true, true, false, true, false), (apply.UpdateMeasurementXmls, apply.UpdatePredictionFiles, apply.UpdateThumbnails, apply.UpdateRootSpectrum, apply.Reuse));

        var load = JsonSerializer.Deserialize<LoadWorkflowCommand>("""{"Command":"LoadWorkflow","Id":"5","WorkflowId":"6f1c","FrameCounts":"100;200","UseReferences":false}""")!;
        Assert.Equal(("6f1c", "100;200", (bool?)false, 0), (load.WorkflowId, load.FrameCounts, load.UseReferences, load.CameraId));
        Assert.Null(JsonSerializer.Deserialize<LoadWorkflowCommand>("""{"WorkflowId":"6f1c"}""")!.UseReferences);

        Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<TrainCommand>("""{"Command":"Train","Id":"6","Time":"10"}"""));
    }

    [Fact]
    public void InitializeCameraArgumentsLeaveUnsetValuesToTheCamera()
    {
        var json = new InitializeSimulatorCameraCommand("SimulatorCamera") { CameraId = 2, RawDataFilePath = "m.raw" }.ToJson();
        var args = new CommandArgs(json);

        Assert.Equal("SimulatorCamera", args.GetValue("DeviceName"));
        Assert.Equal(2, args.GetValueInt("CameraId"));
        Assert.Equal("m.raw", args.GetValue("RawDataFilePath"));
        Assert.Equal("FileReader", args.GetValue("CameraType", "FileReader"));
        Assert.False(args.Contains("CameraMode"));
    }
}
