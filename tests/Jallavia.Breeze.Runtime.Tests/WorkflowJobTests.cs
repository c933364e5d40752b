using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Breeze.Runtime.Workflows;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Breeze.Api.Entry.Workflows.WorkflowInfo;
using static Jallavia.Breeze.Runtime.Tests.CommandTests;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// Workflows, references and prediction on a copy of the example workspace, with the simulator
/// camera initialised behind the licence gate as Runtime.InitializeCamera joins it, and the jobs
/// run through the command objects as the command server runs them (without a licence, so what
/// predicts through BreezeApi is refused).
/// </summary>
public class WorkflowJobTests : IDisposable
{
    private const string ExampleId = "5f0c2a7e9b3d4c1e8a6f2b0d9e7c4a13";
    private readonly string _workspace = RuntimeServerTests.CopyExampleWorkspace(
        RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort());
    private readonly string _testWorkflowId = Guid.NewGuid().ToString("N");
    private readonly Runtime _runtime;

    private string Simulator => Path.Combine(_workspace, "Data", "Simulator");
    private string WorkflowFile => Path.Combine(_workspace, "Data", "Runtime", "ExampleIndex.xml");

    public WorkflowJobTests()
    {
        // Test workflows are read from ./Workflows once, when the workspace is made.
        var created = !Directory.Exists("Workflows");
        var testWorkflow = Path.Combine(Directory.CreateDirectory("Workflows").FullName, _testWorkflowId + ".xml");
        File.WriteAllText(testWorkflow, File.ReadAllText(WorkflowFile).Replace(ExampleId, _testWorkflowId));
        try
        {
            _runtime = RuntimeOver(_workspace);
        }
        finally
        {
            File.Delete(testWorkflow);
            if (created) try { Directory.Delete("Workflows"); } catch (IOException) { }
        }
    }

    public void Dispose()
    {
        _runtime.Dispose();
        Directory.Delete(_workspace, true);
    }

    private CommandResult Run(string command, string arguments = "") => CommandTests.Run(_runtime, command, arguments);

    private string Property(string name) => Run("GetProperty", $",\"Property\":\"{name}\"").Message;

    private ICamera InitializeCamera()
    {
        // The 12-bit max signal of the example camera, as a recorded measurement carries it; without it
        // the simulator takes the measurement's brightest value, which the white target exceeds.
        File.WriteAllText(Path.Combine(Simulator, "measurement.xml"),
            "<measurement id=\"m\"><metadata><property name=\"MaxSignal\">4095</property></metadata></measurement>");
        var args = new CommandArgs(new Dictionary<string, string>
        {
            ["DeviceName"] = "SimulatorCamera", ["TestDataFolder"] = Simulator, ["FrameRate"] = "500"
        });
        var camera = _runtime.CameraLoader.InitializeCamera(args, _runtime.ReloadCameraSetting());
        _runtime.ReferenceHandler.SetAllReferencesFromLatestFiles(camera, true, null);
        return camera;
    }

    private float[,] Average(string name)
    {
        var frames = new RawFile(Path.Combine(Simulator, name + ".raw")).ReadFrames();
        var average = new float[16, 32];
        foreach (var frame in frames)
            for (var b = 0; b < 16; b++)
                for (var p = 0; p < 32; p++)
                    average[b, p] += frame[b, p] / frames.Count;
        return average;
    }

    private void AssertAverage(SpectralReference? reference, string name)
    {
        var expected = Average(name);
        var average = reference!.GetAverageMatrix();
        for (var b = 0; b < 16; b++)
            for (var p = 0; p < 32; p++)
                Assert.Equal(expected[b, p], average[b, p], 2);
    }

    private string[] Files(string type) =>
        Directory.GetFiles(Path.Combine(_workspace, "Data", "Runtime", "References", type), "*.raw");

    [Fact]
    public void WorkflowsAreListedFoundByIdDeletedAndReloadedAndLoadingIsRefusedByTheLicence()
    {
        var listed = JsonDocument.Parse(Run("GetWorkflows").Message).RootElement;
        var setup = Assert.Single(listed.EnumerateArray());
        Assert.Equal((ExampleId, "Example index"), (setup.GetProperty("Id").GetString(), setup.GetProperty("Name").GetString()));
        var line = Assert.Single(setup.GetProperty("StreamFormat").GetProperty("Lines").EnumerateArray());
        Assert.Equal(("Property", "Index", 0, "QuantificationVector", -1f, 1f), (line.GetProperty("Type").GetString(), line.GetProperty("Name").GetString(),
            line.GetProperty("Index").GetInt32(), line.GetProperty("LineType").GetString(), line.GetProperty("Min").GetSingle(), line.GetProperty("Max").GetSingle()));
        var withTests = JsonDocument.Parse(Run("GetWorkflows", ",\"IncludeTestWorkflows\":true").Message).RootElement;
        Assert.Equal([ExampleId, _testWorkflowId], withTests.EnumerateArray().Select(w => w.GetProperty("Id").GetString()));

        var camera = InitializeCamera();
        AssertRefused(Run("GetWorkflowSetup"), "UnknownError", "Object reference not set");
        AssertRefused(Run("StartPredict"), "UnknownError", "No workflow has been loaded");
        AssertRefused(Run("LoadWorkflow", ",\"WorkflowId\":\"nope\""), "GeneralError", "Cannot find workflow with id nope");
        AssertRefused(Run("LoadWorkflow"), "GeneralError", "Either WorkflowId or Xml must be specified");
        // Found by id or by file, the workflow's sessions predict through BreezeApi, which the licence refuses.
        AssertRefused(Run("LoadWorkflow", $",\"WorkflowId\":\"{ExampleId}\""), "InvalidLicense");
        AssertRefused(Run("LoadWorkflow", $",\"FilePath\":\"{WorkflowFile}\""), "InvalidLicense");
        AssertRefused(Run("GetWorkflowSetup"), "UnknownError", "Object reference not set");
        // The refused load leaves the workflow on the handler: prediction reloads it and is refused
        // again (before the references are checked), and nothing is predicting.
        AssertRefused(Run("StartPredict", ",\"FrameCount\":5"), "InvalidLicense");
        Assert.Equal("Idle", Property("State"));
        Assert.True(Run("StopPredict").Success);

        // A node change is saved to the workflow file even when it is refused: the expression node is no
        // expression variable holder, so the predictor's holder is wanted and the reload is refused.
        AssertRefused(Run("SetProperty", ",\"NodeId\":\"nope\",\"Key\":\"k\",\"Value\":\"1\""), "UnknownError", "Cannot find node with id nope");
        File.SetLastWriteTimeUtc(WorkflowFile, new DateTime(2020, 1, 1));
        AssertRefused(Run("SetProperty", ",\"NodeId\":\"d1\",\"Key\":\"k\",\"Value\":\"1\""), "InvalidLicense");
        Assert.True(File.GetLastWriteTimeUtc(WorkflowFile) > new DateTime(2021, 1, 1));
        Assert.Equal("Example index", new RtWorkflow(WorkflowFile).Name);
        // Without a predictor the node's analyse has no holder to read from.
        AssertRefused(Run("GetProperty", ",\"NodeId\":\"d1\",\"Property\":\"Name\""), "PropertiesError", "Cannot find analyse with id a1");

        // Below the gate: the reply of a load is the setup LoadWorkflow builds for the camera.
        var command = new LoadWorkflowCommandWithSource { WorkflowId = ExampleId };
        var workflow = new RtWorkflow(WorkflowFile, camera.ImageWidth);
        var loaded = JsonDocument.Parse(WorkflowHandler.CreateWorkflowSetup(workflow, new WorkflowInfo(camera, command),
            PredictionModeHandlerFactory.Create(workflow, null)).ToJson()).RootElement;
        Assert.Equal(ExampleId, loaded.GetProperty("Id").GetString());
        Assert.Equal(32, loaded.GetProperty("StreamFormat").GetProperty("LineWidth").GetInt32());
        Assert.Equal("d1", Assert.Single(loaded.GetProperty("ObjectFormat").GetProperty("Descriptors").EnumerateArray())
            .GetProperty("DescriptorId").GetString());

        // Deleting removes the file; the lookup by id sees a file put back only after ReloadWorkflows.
        var kept = File.ReadAllText(WorkflowFile);
        Assert.True(Run("DeleteWorkflow", $",\"WorkflowId\":\"{ExampleId}\"").Success);
        Assert.False(File.Exists(WorkflowFile));
        Assert.Equal("[]", Run("GetWorkflows").Message);
        File.WriteAllText(WorkflowFile, kept);
        AssertRefused(Run("LoadWorkflow", $",\"WorkflowId\":\"{ExampleId}\""), "GeneralError", "Cannot find workflow");
        Assert.True(Run("SetProperty", ",\"ReloadWorkflows\":\"1\"").Success);
        AssertRefused(Run("LoadWorkflow", $",\"WorkflowId\":\"{ExampleId}\""), "InvalidLicense");
    }

    [Fact]
    public void ReferencesAreTakenGotClearedLoadedAndReloadedFromTheirFiles()
    {
        InitializeCamera();
        Assert.Equal("False", Property("HasDarkReference"));

        var dark = Run("TakeDarkReference", ",\"AutoChangeState\":true");
        Assert.True(dark.Success, dark.Message);
        Assert.Equal(("Ok", 8), (dark.Message.Split(';')[0], dark.Message.Split(';').Length));
        var white = Run("TakeWhiteReference");
        Assert.StartsWith("Ok;", white.Message);
        AssertAverage(_runtime.DarkReference, "darkref_measurement");
        AssertAverage(_runtime.WhiteReference, "whiteref_measurement");
        var darkFile = Assert.Single(Files("Dark"));
        Assert.Equal(darkFile, Property("DarkReferenceFile"));
        Assert.Equal(Assert.Single(Files("White")), Property("WhiteReferenceFile"));
        Assert.Equal(("True", "False"), (Property("HasWhiteReference"), Property("WhiteReferenceCaptureChanged")));

        // Get keeps the current one; Memory takes one without a file.
        var current = _runtime.DarkReference;
        Assert.True(Run("TakeDarkReference", ",\"Action\":\"Get\"").Success);
        Assert.Same(current, _runtime.DarkReference);
        Assert.True(Run("TakeDarkReference", ",\"Action\":\"Memory\",\"AutoChangeState\":true").Success);
        Assert.NotSame(current, _runtime.DarkReference);
        Assert.Equal("", Property("DarkReferenceFile"));
        Assert.Single(Files("Dark"));

        Assert.True(Run("TakeDarkReference", ",\"Action\":\"Clear\"").Success);
        Assert.True(Run("TakeWhiteReference", ",\"Action\":\"ClearAll\"").Success);
        Assert.Equal(("False", "False", "0"), (Property("HasDarkReference"), Property("HasWhiteReference"), Property("DarkReferenceValidTime")));

        // The cache comes back from the latest files.
        Assert.True(Run("SetProperty", ",\"UpdateReferenceCache\":\"1\"").Success);
        Assert.Equal(darkFile, Property("DarkReferenceFile"));
        AssertAverage(_runtime.WhiteReference, "whiteref_measurement");

        // A file loaded and set is written as the latest; loaded without set, it changes nothing.
        var example = Path.Combine(Simulator, "darkref_measurement.raw");
        Assert.True(Run("TakeDarkReference", $",\"Action\":\"LoadAndSet\",\"ReferencePath\":\"{example}\"").Success);
        Assert.Equal(2, Files("Dark").Length);
        Assert.NotEqual(darkFile, Property("DarkReferenceFile"));
        AssertAverage(_runtime.DarkReference, "darkref_measurement");
        current = _runtime.DarkReference;
        var loaded = Run("TakeWhiteReference", $",\"Action\":\"LoadWithoutSet\",\"ReferencePath\":\"{Path.Combine(Simulator, "whiteref_measurement.raw")}\",\"MaxSignal\":4095");
        Assert.Equal(8, loaded.Message.Split(';').Length);
        Assert.Same(current, _runtime.DarkReference);
        AssertRefused(Run("TakeDarkReference", ",\"Action\":\"LoadAndSet\",\"ReferencePath\":\"/nope.raw\""), "UnknownError", "Dark reference to load not found");

        // An intensity reference is written but not set; the no-sample actions take whatever the camera
        // sees, here the measurement (331 to 2026) instead of the white target (2968 to 3300).
        var intensities = Files("WhiteIntensity").Length;
        var whiteFile = Path.Combine(Simulator, "whiteref_measurement.raw");
        Assert.Null(Run("TakeWhiteReference", $",\"Action\":\"LoadIntensity\",\"ReferencePath\":\"{whiteFile}\"").Message);
        Assert.Equal(intensities + 1, Files("WhiteIntensity").Length);
        Assert.True(Run("TakeWhiteReference", ",\"Action\":\"GetNoSampleDirect\"").Success);
        var seen = _runtime.WhiteReference!.GetAverageMatrix();
        Assert.All(Enumerable.Range(0, 16 * 32), i => Assert.InRange(seen[i / 32, i % 32], 331f, 2026f));
    }

    [Fact]
    public void AWhiteReferenceOutdatedAfterItsValidTimeGivesTheEventAndADarkOneOnlyWhilePredicting()
    {
        InitializeCamera();
        Assert.True(Run("SetProperty", ",\"DarkReferenceValidTime\":\"1\"").Success);
        Assert.True(Run("SetProperty", ",\"WhiteReferenceValidTime\":\"1\"").Success);
        Run("TakeDarkReference", ",\"AutoChangeState\":true");
        Run("TakeWhiteReference");
        Assert.InRange(float.Parse(Property("WhiteReferenceValidTime"), System.Globalization.CultureInfo.InvariantCulture), 0.01f, 1f);

        _runtime.Start();
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, _runtime.Workspace.RuntimeSettings.EventPort);
        client.GetStream().ReadTimeout = 10000;
        using var events = new StreamReader(client.GetStream());
        string? line;
        // The dark reference is checked first, but not reported while the runtime is idle.
        while ((line = events.ReadLine()) != null && !line.Contains("outdated")) { }
        Assert.Contains("White reference is outdated", line);
        Assert.Equal(("0", "0"), (Property("DarkReferenceValidTime"), Property("WhiteReferenceValidTime")));
    }

    [Fact]
    public void StartingAPredictionWhileOneRunsIsRefusedAndLeavesTheRunningOne()
    {
        var camera = InitializeCamera();
        _runtime.ReferenceHandler.State = ReferenceHandler.RuntimeState.Predicting;
        Assert.Throws<CodedException>(() => _runtime.InitPredict(camera, false, null, null));
        Assert.Equal(ReferenceHandler.RuntimeState.Predicting, _runtime.State);
    }

    /// <summary>
    /// StartPredict is refused without a licence, so the prediction lines are made below the gate: the
    /// predictor as BreezeApi builds it (with the references taken through the commands) predicts lines of
    /// the example measurement, the mode handler's analyses turn them into prediction lines as its
    /// HandleFrame does, and the runtime sends them on the stream port.
    /// </summary>
    [Fact]
    public void PredictedLinesOfTheExampleMeasurementAreSentAsTheIndexPerPixelOnTheStream()
    {
        var camera = InitializeCamera();
        Run("TakeDarkReference", ",\"AutoChangeState\":true");
        Run("TakeWhiteReference");
        var workflow = new RtWorkflow(WorkflowFile, camera.ImageWidth);
        var info = new WorkflowInfo(camera, new LoadWorkflowCommandWithSource { WorkflowId = ExampleId });
        info.ConvertTo = workflow.ConvertTo;
        var handler = PredictionModeHandlerFactory.Create(workflow, null);
        Assert.IsType<NormalPredictionModeHandler>(handler);
        var setup = WorkflowHandler.CreateWorkflowSetup(workflow, info, handler);
        using var predictor = new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), workflow, info, info.BandCount, info.LineWidth,
            info.BandNames, info.RgbBands, info.MaxSignal, new IntegrationTime.IntegrationTimes(new IntegrationTime(camera.IntegrationTime)),
            _runtime.ReferenceHandler, handler.Chunks, null);
        var frame = new RawFile(Path.Combine(Simulator, "measurement.raw")).ReadFrames()[20];
        var lines = PredictionLine.FromModelFrames(predictor.Apply([frame], _runtime.ReferenceHandler.References)[0], setup.Analyses);

        // Reflectance (raw - dark) / (white - dark) of B800 (band 10) and B650 (band 5), then their index.
        var (dark, white) = (Average("darkref_measurement"), Average("whiteref_measurement"));
        float Reflectance(int band, int pixel) => (frame[band, pixel] - dark[band, pixel]) / (white[band, pixel] - dark[band, pixel]);
        var expected = Enumerable.Range(0, 32).Select(p => (Reflectance(10, p) - Reflectance(5, p)) / (Reflectance(10, p) + Reflectance(5, p))).ToArray();

        var server = _runtime.CameraLoader.Server;
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, _runtime.Workspace.RuntimeSettings.StreamPort);
        var stream = client.GetStream();
        stream.ReadTimeout = 10000;
        SpinWait.SpinUntil(() => server.HasClients, 5000);
        frame.PixelLine.FrameNumber = 20;
        _runtime.BroadcastPredictionLines(lines, frame.PixelLine);

        var header = new byte[Header.HeaderSize];
        stream.ReadExactly(header);
        Assert.Equal(41, header.Length);
        Assert.Equal((byte)StreamType.PredictionLines, header[0]);
        Assert.Equal(20, BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(1)));
        Assert.Equal(32 * sizeof(float), BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(21)));
        var payload = new byte[32 * sizeof(float)];
        stream.ReadExactly(payload);
        for (var p = 0; p < 32; p++)
            Assert.Equal(expected[p], BitConverter.ToSingle(payload, 4 * p), 3);
    }
}
