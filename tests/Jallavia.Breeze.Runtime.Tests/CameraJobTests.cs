using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Util.Capture;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using static Jallavia.Breeze.Runtime.Tests.CommandTests;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// The camera, capture and multi-camera jobs run as the command server runs them, on a copy of the
/// example workspace whose camera slots replay the example measurement. Without a licence the
/// cameras are initialised behind the gate through CameraLoader (as Runtime.InitializeCamera joins
/// it) and the licensed capture is joined below the gate as Runtime.StartCapture joins it.
/// </summary>
public class CameraJobTests : IDisposable
{
    // One line of the example measurement (32 pixels x 16 bands, 16 bit); its first ten lines are
    // background, the sample follows.
    private const int FrameBytes = 32 * 16 * 2;
    private readonly string _workspace = RuntimeServerTests.CopyExampleWorkspace(
        RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort());
    private readonly Runtime _runtime;

    private string Example(string name) => Path.Combine(_workspace, "Data", "Simulator", name + ".raw");

    public CameraJobTests()
    {
        // Slot 0 replays the measurement at 50 fps; slot 1 replays the white reference as a second camera.
        var properties = Path.Combine(_workspace, "BreezeProperties.xml");
        File.WriteAllText(properties, File.ReadAllText(properties)
            .Replace("<frameRate>100</frameRate>", $"<frameRate>50</frameRate><integrationTime>4</integrationTime>" +
                $"<rawFile>{Example("measurement")}</rawFile><darkRefFile>{Example("darkref_measurement")}</darkRefFile>")
            .Replace("</cameras>", $"</cameras><cameras2 selected=\"JallaviaTest\" mode=\"Parallel\"><JallaviaTest>" +
                $"<rawFile>{Example("whiteref_measurement")}</rawFile></JallaviaTest></cameras2>"));
        _runtime = RuntimeOver(_workspace);
    }

    public void Dispose()
    {
        _runtime.Dispose();
        Directory.Delete(_workspace, true);
    }

    private CommandResult Run(string command, string arguments = "") => CommandTests.Run(_runtime, command, arguments);

    private Camera FromSlot(int id) =>
        (Camera)_runtime.CameraLoader.InitializeCamera(new CommandArgs(new Dictionary<string, string> { ["CameraId"] = id.ToString() }),
            _runtime.ReloadCameraSetting());

    private static float[] Values(RawFrame frame) =>
        Enumerable.Range(0, frame.Rows.Value * frame.Columns.Value).Select(i => frame[i / frame.Columns.Value, i % frame.Columns.Value]).ToArray();

    private List<float[]> Read(string name) => new RawFile(Example(name)).ReadFrames().Select(Values).ToList();

    private static List<float[]> Capture(ICamera camera, int count)
    {
        var frames = new List<float[]>();
        Assert.True(new CameraReader().CaptureFrames(camera, count, false, f => frames.Add(Values(f)), () => { }, e => throw e)
            .Wait(TimeSpan.FromSeconds(30)));
        return frames;
    }

    // Runtime.StartCapture (licensed) as it joins CameraReader, the stream server and the capture folder.
    private Task StartCaptureBelowTheGate(ICamera camera, int frameCount, string? folder, List<Exception> errors,
        Action<PixelLineWithTimestamp>? broadcastFrame = null)
    {
        broadcastFrame ??= _runtime.BroadcastRawPixelLine;
        if (folder != null)
        {
            _runtime.CapturePixelLine = new CaptureOnCapture(_runtime.WorkflowHandler, folder, camera, _runtime.MotorLoader.InitializedMotors, camera.FieldOfView);
        }
        var task = new CameraReader().CaptureLines(ref camera, frameCount, line =>
        {
            broadcastFrame(line);
            _runtime.CapturePixelLine?.Add(line, false);
        }, _runtime.StopCapturePixelLine, errors.Add, ReferenceHandler.ReferenceAction.GetNoSample);
        try
        {
            camera.WaitUntilIgnoredFrames();
        }
        finally
        {
            camera.StopIgnoringFrames();
        }
        return task;
    }

    // One data stream message: the 41-byte little-endian header (type, frame number, acquisition
    // time, metadata size 16, payload length, four timings) and its payload.
    private static byte[] ReadMessage(NetworkStream stream, StreamType type, long frameNumber)
    {
        var header = new byte[Header.HeaderSize];
        stream.ReadExactly(header);
        var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(21))];
        stream.ReadExactly(payload);
        Assert.Equal(((byte)type, frameNumber, 16),
            (header[0], BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(1)), BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(17))));
        Assert.InRange(BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(9)), DateTime.UtcNow.AddMinutes(-1).Ticks, DateTime.UtcNow.Ticks);
        Assert.True(BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(33)) >= 0);
        return payload;
    }

    [Fact]
    public void CamerasAreRefusedByTheLicenceLoadedBehindItFromTheSlotOrByNameAndDisconnected()
    {
        AssertRefused(Run("GetCameraLenses", ",\"DeviceName\":\"SimulatorCamera\""), "UnknownError",
            "Static method \"GetLenses\" is not implemented for camera SimulatorCamera");
        AssertRefused(Run("GetCameraLenses", ",\"DeviceName\":\"Nope\""), "GeneralError", "Cannot find camera type \"Nope\"");
        foreach (var (command, arguments) in new[] { ("InitializeCamera", ",\"DeviceName\":\"SimulatorCamera\""), ("InitializeCamera", ""),
                     ("Initialize", "") })
        {
            AssertRefused(Run(command, arguments), "InvalidLicense", "");
        }
        AssertRefused(Run("GetCameraProperty", ",\"Property\":\"FrameRate\""), "GeneralError", "Camera 0 is not initialized");

        // The slot sets 50 fps and 4 ms over the simulator's defaults (100 fps, 1500 clamped to the frame period).
        var camera = FromSlot(0);
        Assert.Equal(("SimulatorCamera", 0, 50f, 4f), (camera.DeviceName, camera.CameraId, camera.FrameRate, camera.IntegrationTime));
        Assert.Equal(Read("measurement").Take(2), Capture(camera, 2));
        Assert.Equal("50", Run("GetCameraProperty", ",\"Property\":\"FrameRate\"").Message);

        camera = (Camera)_runtime.CameraLoader.InitializeCamera(new CommandArgs(new Dictionary<string, string>
            { ["DeviceName"] = "SimulatorCamera", ["RawDataFilePath"] = Example("whiteref_measurement") }));
        Assert.Same(camera, _runtime.GetCamera(0));
        Assert.Equal("100", Run("GetCameraProperty", ",\"Property\":\"FrameRate\"").Message);
        Assert.Equal(Read("whiteref_measurement").Take(1), Capture(camera, 1));

        Assert.True(Run("DisconnectCamera").Success);
        Assert.False(_runtime.IsCameraConnected(0));
        AssertRefused(Run("GetCameraProperty", ",\"Property\":\"FrameRate\""), "GeneralError", "Camera 0 is not initialized");
    }

    [Fact]
    public void PropertiesAreReadAndSetAndTheShutterSwitchesBetweenMeasurementAndDarkFrames()
    {
        var camera = FromSlot(0);
        Assert.Equal(new[] { "32", "16", "Bil", "Short", "4" },
            new[] { "ImageWidth", "ImageHeight", "Interleave", "DataSize", "IntegrationTime" }
                .Select(p => Run("GetCameraProperty", $",\"Property\":\"{p}\"").Message));
        Assert.StartsWith("500;530;", Run("GetCameraProperty", ",\"Property\":\"Wavelengths\"").Message);
        AssertRefused(Run("GetCameraProperty", ",\"Property\":\"Nope\""), "UnknownError", "Property 'Nope' not found on camera 'SimulatorCamera'");

        // The value read back: at 50 fps the integration time is clamped to the 20 ms frame period,
        // and at 200 fps to 5 ms.
        Assert.Equal("20", Run("SetCameraProperty", ",\"IntegrationTime\":30").Message);
        Assert.Equal("200", Run("SetCameraProperty", ",\"FrameRate\":200").Message);
        Assert.Equal("5", Run("GetCameraProperty", ",\"Property\":\"IntegrationTime\"").Message);
        // An enum by any of its names, read back by its first.
        Assert.Equal("WhiteReference", Run("SetCameraProperty", ",\"State\":\"White\"").Message);
        Assert.Equal(Read("whiteref_measurement").Take(2), Capture(camera, 2));
        AssertRefused(Run("SetCameraProperty", ",\"Nope\":1"), "UnknownError", "Could not find property matching the given condition.");
        AssertRefused(Run("SetCameraProperty", ",\"State\":\"Nope\""), "UnknownError", "Requested value 'Nope' was not found");

        // The simulator has no GenICam settings, and nothing to warm up.
        var settings = Run("GetPropertyDataSettings", ",\"Name\":\"Gain\"");
        Assert.True(settings.Success);
        Assert.Null(settings.Message);
        Assert.True(Run("PreCaptureWarmup").Success);

        Assert.True(Run("OpenShutter").Success);
        Assert.Equal("True", Run("GetCameraProperty", ",\"Property\":\"Shutter\"").Message);
        Assert.Equal(Read("measurement").Take(2), Capture(camera, 2));
        Assert.True(Run("CloseShutter").Success);
        Assert.Equal("False", Run("GetCameraProperty", ",\"Property\":\"Shutter\"").Message);
        Assert.Equal(Read("darkref_measurement").Take(2), Capture(camera, 2));
    }

    [Fact]
    public void CaptureIsRefusedByTheLicenceAndBelowItStreamsAndSavesTheReplayedFramesAndASecondCaptureIsRefused()
    {
        AssertRefused(Run("StartCapture"), "GeneralError", "Camera 0 is not initialized");
        var camera = FromSlot(0);
        AssertRefused(Run("StartCapture", ",\"NumberOfFrames\":5"), "InvalidLicense", "");
        Assert.Equal(ReferenceHandler.RuntimeState.Idle, _runtime.State);

        var folder = Path.Combine(_workspace, "capture");
        var errors = new List<Exception>();
        using (var client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, _runtime.Workspace.RuntimeSettings.StreamPort);
            Assert.True(SpinWait.SpinUntil(() => _runtime.CameraLoader.Server.HasClients, 5000));
            var stream = client.GetStream();
            stream.ReadTimeout = 20000;
            Assert.True(StartCaptureBelowTheGate(camera, 12, folder, errors).Wait(TimeSpan.FromSeconds(30)));

            var raw = File.ReadAllBytes(Example("measurement"));
            for (var i = 0; i < 12; i++)
            {
                Assert.Equal(raw.AsSpan(i * FrameBytes, FrameBytes).ToArray(), ReadMessage(stream, StreamType.RawPixelLine, i + 1));
            }
            // The capture folder holds the same frames as a raw measurement.
            var measurement = Read("measurement");
            Assert.Equal(measurement.Take(12), new RawFile(Path.Combine(folder, "measurement.raw")).ReadFrames().Select(Values));

            // CaptureAsRgb: the command's RgbHandler sends bands 8, 4 and 1 of each pixel as bytes scaled by MaxSignal.
            Assert.Equal("8;4;1", Run("SetCameraProperty", ",\"RgbBands\":\"8;4;1\"").Message);
            AssertRefused(Run("StartCapture", ",\"CaptureAsRgb\":true"), "InvalidLicense", "");
            var max = (int)camera.MaxSignal;
            var rgb = new RgbHandler(camera.ImageWidth, camera.ImageHeight, max, camera.Interleave, camera.DataSize, RgbBands.FromCamera(camera), _runtime.Broadcast);
            Assert.True(StartCaptureBelowTheGate(camera, 2, null, errors, rgb.BroadcastRgbPixelLine).Wait(TimeSpan.FromSeconds(30)));
            foreach (var i in new[] { 12, 13 })
            {
                Assert.Equal(Enumerable.Range(0, 32).SelectMany(p => new[] { 8, 4, 1 }.Select(b => (byte)(measurement[i][b * 32 + p] / max * byte.MaxValue))),
                    ReadMessage(stream, StreamType.RgbPixelLine, i + 1));
            }
        }
        Assert.Empty(errors);
        Assert.Null(_runtime.CapturePixelLine);

        var endless = StartCaptureBelowTheGate(camera, -1, null, errors);
        Assert.True(camera.IsCapturing());
        AssertRefused(Run("StartCapture"), "GeneralCommandError", "Camera is already capturing");
        Assert.True(Run("StopCapture").Success);
        Assert.True(endless.Wait(TimeSpan.FromSeconds(10)));
        Assert.False(camera.IsCapturing());
        AssertRefused(Run("StartCapture"), "InvalidLicense", "");
        Assert.Empty(errors);
    }

    [Fact]
    public void CaptureOnPredictNeedsACameraAndWritesTheLinesPredictionHandsItInBatches()
    {
        AssertRefused(Run("StartCaptureOnPredict", ",\"Name\":\"run\",\"MaxFrameCount\":4"), "GeneralError", "Camera default is not initialized");
        ICamera camera = FromSlot(0);
        Assert.True(Run("StartCaptureOnPredict", ",\"Name\":\"run\",\"MaxFrameCount\":8").Success);

        // Prediction (licensed) hands every camera line to the capture as PredictSession does.
        var capture = _runtime.CapturePixelLine!;
        Assert.True(new CameraReader().CaptureLines(ref camera, 12, line => capture.Add(line, false)).Wait(TimeSpan.FromSeconds(30)));
        Assert.True(Run("StopCaptureOnPredict").Success);
        Assert.Null(_runtime.CapturePixelLine);

        // A full batch of eight, then the four left over when capture stops.
        var run = Assert.Single(Directory.GetDirectories(Path.Combine(_workspace, "Data", "Runtime", "Measurements")));
        var measurement = Read("measurement");
        Assert.Equal(measurement.Take(8), new RawFile(Path.Combine(run, "run_1", "measurement.raw")).ReadFrames().Select(Values));
        Assert.Equal(measurement.Skip(8).Take(4), new RawFile(Path.Combine(run, "run_2", "measurement.raw")).ReadFrames().Select(Values));
    }

    [Fact]
    public void TwoSimulatorCamerasInAMultiCameraModeCaptureMergedFrames()
    {
        FromSlot(0);
        FromSlot(1);
        var loader = _runtime.CameraLoader;
        Assert.Equal(MultiCamera.MultiCameraMode.Parallel, loader.MultiCameraSetting.Mode);
        Assert.True(loader.HasMultiCameras(loader.MultiCameraSetting.Mode));

        // As Runtime.LoadWorkflow builds the camera of a multi-camera workflow.
        var measurement = Read("measurement");
        var white = Read("whiteref_measurement");
        var parallel = MultiCamera.Create(loader.MultiCameraSetting.Mode, loader.GetCameras().Cast<Camera>().ToList(), null!);
        Assert.Equal((64, 16), (parallel.ImageWidth, parallel.ImageHeight));
        // Side by side: each band row holds the first camera's 32 pixels, then the second's.
        Assert.Equal(Enumerable.Range(0, 11).Select(i => Enumerable.Range(0, 16).SelectMany(b =>
            measurement[i].Skip(b * 32).Take(32).Concat(white[i % 5].Skip(b * 32).Take(32))).ToArray()), Capture(parallel, 11));

        // Stacked: the second camera's bands follow the first's; both go on where they left off.
        Assert.True(SpinWait.SpinUntil(() => loader.GetCameras().All(c => !c.IsCapturing()), 5000));
        var stacked = MultiCamera.Create(MultiCamera.MultiCameraMode.ScaleDown, loader.GetCameras().Cast<Camera>().ToList(), null!);
        Assert.Equal((32, 32), (stacked.ImageWidth, stacked.ImageHeight));
        Assert.Equal(new[] { 11, 12 }.Select(i => measurement[i].Concat(white[i % 5]).ToArray()), Capture(stacked, 2));

        Assert.True(Run("DisconnectCamera", ",\"CameraId\":1").Success);
        Assert.Equal((MultiCamera.MultiCameraMode.None, 1), (loader.MultiCameraSetting.Mode, loader.NumberOfCameras));
    }

    [Fact]
    public void AWiderFasterCameraIsReducedInScaleDownAndANarrowerSlowerOneRepeatedInScaleUpAndBothStandWholeSideBySideInParallel()
    {
        // Slot 1 replays the measurement with each pixel twice (64 wide) at 100 fps, twice the rate of slot 0.
        var wide = Path.Combine(_workspace, "Data", "Simulator", "wide.raw");
        File.WriteAllText(Path.ChangeExtension(wide, "hdr"), File.ReadAllText(Path.ChangeExtension(Example("measurement"), "hdr")).Replace("samples = 32", "samples = 64"));
        File.WriteAllBytes(wide, File.ReadAllBytes(Example("measurement")).Chunk(2).SelectMany(p => p.Concat(p)).ToArray());
        var properties = Path.Combine(_workspace, "BreezeProperties.xml");
        File.WriteAllText(properties, File.ReadAllText(properties).Replace($"<rawFile>{Example("whiteref_measurement")}</rawFile>", $"<frameRate>100</frameRate><rawFile>{wide}</rawFile>"));
        var cameras = new List<Camera> { FromSlot(0), FromSlot(1) };
        Assert.Equal((32, 64), (cameras[0].ImageWidth, cameras[1].ImageWidth));
        Assert.Equal((50f, 100f), (cameras[0].FrameRate, cameras[1].FrameRate));

        var measurement = Read("measurement");
        var scaled = MultiCamera.Create(MultiCamera.MultiCameraMode.ScaleDown, cameras, null!);
        // The first ten lines are background; the merged lines go on into the sample.
        Assert.Equal(Enumerable.Range(0, 13).Select(n => measurement[n].Concat(measurement[2 * n + 1]).ToArray()), Capture(scaled, 13));

        // In ScaleUp the narrower camera at half the rate gives each of its frames twice, widened.
        Assert.True(SpinWait.SpinUntil(() => cameras.All(c => !c.IsCapturing()), 5000));
        cameras = [FromSlot(0), FromSlot(1)];
        static IEnumerable<float> Widened(float[] frame) => frame.SelectMany(v => new[] { v, v });
        Assert.Equal(Enumerable.Range(0, 24).Select(n => Widened(measurement[n / 2]).Concat(Widened(measurement[n])).ToArray()),
            Capture(MultiCamera.Create(MultiCamera.MultiCameraMode.ScaleUp, cameras, null!), 24));

        // In Parallel each band row holds the narrower camera's 32 pixels, then the wider one's 64.
        Assert.True(SpinWait.SpinUntil(() => cameras.All(c => !c.IsCapturing()), 5000));
        cameras = [FromSlot(0), FromSlot(1)];
        Assert.Equal(Enumerable.Range(0, 3).Select(n => Enumerable.Range(0, 16).SelectMany(b =>
            measurement[n].Skip(b * 32).Take(32).Concat(Widened(measurement[n].Skip(b * 32).Take(32).ToArray()))).ToArray()),
            Capture(MultiCamera.Create(MultiCamera.MultiCameraMode.Parallel, cameras, null!), 3));
    }
}
