/*
 * Runs the runtime's hardware-free cameras against a temporary copy of the example workspace and
 * compares what they stream with the frames stored in its Data/Simulator raw files. The
 * constructor copies BreezeProperties.xml with three free loopback ports and builds a Runtime that
 * knows the production camera types plus GenericCamera. Each test initialises a camera by device
 * name through the runtime's CameraLoader. It then pulls frames with CameraReader and flattens
 * them and the expected raw frames into row-major float arrays. Dispose disposes the runtime
 * before deleting the temporary folder. A final test drives the test conveyor directly, without
 * the runtime.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Runtime.ClientCamera;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// The hardware-free cameras initialised by the runtime's CameraLoader (as Runtime.InitializeCamera
/// joins it behind the licence) on a copy of the example workspace, read through CameraReader.
/// </summary>
public class SimulatedCameraTests : IDisposable
{
    /// <summary>
    /// Resolved from this source file's path, which CallerFilePath supplies, so the example
    /// workspace is found whatever the current directory is.
    /// </summary>
    private static readonly string Workspace = FindWorkspace();
    private static string Example => Path.Combine(Workspace, "Data", "Simulator");

    private static string FindWorkspace([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "JallaviaBreezeRuntime", "workspace");

    /// <summary>
    /// Loads every frame of one raw file from the example Simulator folder, for example
    /// Read("measurement") for measurement.raw.
    /// </summary>
    private static List<RawFrame> Read(string name) => new RawFile(Path.Combine(Example, name + ".raw")).ReadFrames();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty workspace folder,
    /// deleted again in Dispose.
    /// </summary>
    private readonly string _workspace = Directory.CreateTempSubdirectory("breeze-ws").FullName;
    private readonly Runtime _runtime;

    public SimulatedCameraTests()
    {
        // Each Replace only matches the exact default text, so the copied properties keep their
        // ports if the source file lists other values.
        File.WriteAllText(Path.Combine(_workspace, "BreezeProperties.xml"), File.ReadAllText(Path.Combine(Workspace, "BreezeProperties.xml"))
            .Replace("<commandPort>2000<", $"<commandPort>{FreePort()}<")
            .Replace("<eventPort>2500<", $"<eventPort>{FreePort()}<")
            .Replace("<streamPort>3000<", $"<streamPort>{FreePort()}<"));
        var owned = new OwnedDisposable<IWorkspace>(() => new DefaultWorkspace(new WorkspacePath(_workspace), false));
        // GenericCamera is added to the production types so that Initialize can ask for it by
        // name.
        _runtime = new Runtime(owned.HandOver(), new EventServerOptions(), CameraTypes.ProductionCameraTypes.Add(typeof(GenericCamera)));
    }

    public void Dispose()
    {
        _runtime.Dispose();
        // Runs after the runtime is disposed, so no open camera or server still holds files in the
        // folder when it is deleted recursively.
        Directory.Delete(_workspace, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port; the listener is stopped at once and
        // only the number is kept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private Camera Initialize(string device, Dictionary<string, string> args)
    {
        // Writes DeviceName into the caller's dictionary, so a dictionary passed twice keeps the
        // last name. The cast fails if the loader returns anything other than a Camera.
        args["DeviceName"] = device;
        return (Camera)_runtime.CameraLoader.InitializeCamera(new CommandArgs(args), _runtime.ReloadCameraSetting());
    }

    private static List<float[]> Capture(ICamera camera, int count)
    {
        var frames = new List<float[]>();
        // The error callback rethrows, and the task must finish within 30 seconds or the assertion
        // fails; each frame is flattened before it is stored.
        Assert.True(new CameraReader().CaptureFrames(camera, count, false, f => frames.Add(Values(f)), () => { }, e => throw e)
            .Wait(TimeSpan.FromSeconds(30)));
        return frames;
    }

    private static float[] Values(RawFrame frame) =>
        Enumerable.Range(0, frame.Rows.Value * frame.Columns.Value).Select(i => frame[i / frame.Columns.Value, i % frame.Columns.Value]).ToArray();

    private static List<float[]> Values(List<RawFrame> frames, int from, int count) => frames.Skip(from).Take(count).Select(Values).ToList();

    [Fact]
    public void SimulatorCameraReplaysTheMeasurementAndSwitchesToDarkAndWhiteFrames()
    {
        var raw = Read("measurement");
        // TestDataFolder points at the example folder, which holds the measurement together with
        // its white and dark reference files.
        var camera = Initialize("SimulatorCamera", new() { ["TestDataFolder"] = Example, ["FrameRate"] = "200" });
        Assert.Equal((32, 16, 200f), (camera.ImageWidth, camera.ImageHeight, camera.FrameRate));
        // The camera is registered in slot 0 of the loader.
        Assert.Same(camera, _runtime.CameraLoader.GetCamera(0));
        Assert.Equal(Values(raw, 0, 3), Capture(camera, 3));

        // Between OnTakeWhiteReference and OnWhiteReferenceTaken the camera streams the white
        // reference file instead of the measurement.
        camera.OnTakeWhiteReference();
        Assert.Equal(Values(Read("whiteref_measurement"), 0, 2), Capture(camera, 2));
        camera.OnWhiteReferenceTaken();
        camera.CloseShutter();
        // A closed shutter reads as Shutter false, and from then on the camera streams dark
        // reference frames.
        Assert.False(camera.Shutter);
        Assert.Equal(Values(Read("darkref_measurement"), 0, 2), Capture(camera, 2));
        camera.OpenShutter();
        // The measurement goes on where it left off.
        Assert.Equal(Values(raw, 3, 2), Capture(camera, 2));

        // Given as files, or as a folder of measurement folders; snapshots come ImageLines at a time.
        camera = Initialize("SimulatorCamera", new()
        {
            ["RawDataFilePath"] = Path.Combine(Example, "measurement.raw"),
            ["DarkReferenceFilePath"] = Path.Combine(Example, "darkref_measurement.raw"),
        });
        // This new initialisation replaces the camera in slot 0 and replays the file from its
        // first frame.
        Assert.Equal(Values(raw, 0, 2), Capture(camera, 2));
        camera.CloseShutter();
        Assert.Equal(Values(Read("darkref_measurement"), 0, 1), Capture(camera, 1));

        camera = Initialize("SimulatorCamera", new()
        {
            ["DirectoryPath"] = Path.Combine(Workspace, "Data"), ["CaptureType"] = "Snapshot", ["ImageLines"] = "4",
        });
        // Eight captures match the first eight measurement frames, read from the Data folder of
        // the example workspace.
        Assert.Equal(Values(raw, 0, 8), Capture(camera, 8));
    }

    [Fact]
    public void SimulatorCameraWithoutReferencesReplaysEveryMeasurementOfAFolder()
    {
        // Two measurements with both references: the example, and its white reference as the data.
        foreach (var (folder, data) in new[] { ("a", "measurement"), ("b", "whiteref_measurement") })
        {
            // Builds folders a and b under Measurements, each with both reference files; b uses
            // the white reference as its measurement.
            var target = Directory.CreateDirectory(Path.Combine(_workspace, "Measurements", folder)).FullName;
            foreach (var name in new[] { "darkref_measurement", "whiteref_measurement" })
                foreach (var ext in new[] { ".raw", ".hdr" })
                    File.Copy(Path.Combine(Example, name + ext), Path.Combine(target, name + ext));
            File.Copy(Path.Combine(Example, data + ".raw"), Path.Combine(target, "measurement.raw"));
            File.Copy(Path.Combine(Example, data + ".hdr"), Path.Combine(target, "measurement.hdr"));
        }
        var camera = Initialize("SimulatorCamera", new()
        {
            ["DirectoryPath"] = Path.Combine(_workspace, "Measurements"), ["UseReferences"] = "false", ["FrameRate"] = "500",
        });
        // Contains checks only that each expected frame appears somewhere, so the test holds
        // whichever folder is replayed first.
        var frames = Capture(camera, 45);
        Assert.All(Values(Read("measurement"), 0, 40).Concat(Values(Read("whiteref_measurement"), 0, 5)),
            f => Assert.Contains(frames, c => c.SequenceEqual(f)));
    }

    [Fact]
    public void MissingDataOrDeviceIsRefusedWithACodedError()
    {
        // Without files the simulator falls back to Data/measurement.raw of the working folder.
        var folder = Directory.GetCurrentDirectory();
        // The current directory is process-wide state, so it is restored in finally even when an
        // assertion fails.
        try
        {
            Directory.SetCurrentDirectory(_workspace);
            var missing = Assert.Throws<CodedException>(() => Initialize("SimulatorCamera", new()));
            Assert.Equal(CodedMessage.InitializeParameterErrorCode.Code, missing.CodedMessage.Code);

            // Only measurement.* is copied, so the fallback has no dark reference file to use.
            Directory.CreateDirectory(Path.Combine(_workspace, "Data"));
            foreach (var file in Directory.GetFiles(Example, "measurement.*"))
            {
                File.Copy(file, Path.Combine(_workspace, "Data", Path.GetFileName(file)));
            }
            var camera = Initialize("SimulatorCamera", new());
            Assert.Equal(Values(Read("measurement"), 0, 1), Capture(camera, 1));
            // Without a dark reference the shutter cannot close.
            Assert.ThrowsAny<Exception>(camera.CloseShutter);
        }
        finally
        {
            Directory.SetCurrentDirectory(folder);
        }
        // An unknown device name and arguments without any DeviceName are both refused with a
        // CodedException.
        Assert.Throws<CodedException>(() => Initialize("NoSuchCamera", new()));
        Assert.Throws<CodedException>(() => _runtime.CameraLoader.InitializeCamera(new CommandArgs(), _runtime.ReloadCameraSetting()));
        // A failed initialisation disconnects the camera it was to replace.
        Assert.Null(_runtime.CameraLoader.GetCamera(0));
    }

    // Each frame is one of the measurement's; once the shutter is closed dark frames follow.
    private void AssertStreamsTheMeasurementThenDarkFrames(Camera camera)
    {
        // The expected frames are flattened once here so that each captured frame can be matched
        // against them by content.
        var raw = Read("measurement").Select(Values).ToList();
        var dark = Read("darkref_measurement").Select(Values).ToList();
        Assert.Equal((32, 16), (camera.ImageWidth, camera.ImageHeight));
        Assert.All(Capture(camera, 5), f => Assert.Contains(raw, r => r.SequenceEqual(f)));
        camera.CloseShutter();
        // Only the last of 150 frames must be dark, which leaves room for frames that were already
        // streamed before the close took effect.
        Assert.Contains(dark, d => d.SequenceEqual(Capture(camera, 150)[^1]));
    }

    [Fact]
    public void JsonRpcCamerasStreamTheSimulatedServersMeasurementOnLoopback()
    {
        foreach (var device in new[] { "DorvolorJsonRpcCamera", "GenericCamera" })
        {
            AssertStreamsTheMeasurementThenDarkFrames(Initialize(device, new()
            {
                ["UseServerCameraForTest"] = "true", ["TestDataFolder"] = Example, ["MulticastAddress"] = "127.0.0.1",
            }));
            // Frees slot 0 before the next device type is initialised with the same arguments.
            _runtime.CameraLoader.DisconnectCamera(0);
        }
    }

    [Fact]
    public void DeeTeeCameraStreamsTheSimulatedServersMeasurementOnLoopback()
    {
        // This camera needs its own free broadcast and command ports in addition to the runtime's
        // ports.
        var camera = Initialize("DeeTeeCamera", new()
        {
            ["UseServerCameraForTest"] = "true", ["TestDataFolder"] = Example, ["BroadcastIp"] = "127.0.0.1",
            ["BroadCastPort"] = FreePort().ToString(), ["BroadCastSendPort"] = FreePort().ToString(),
            ["CommandPort"] = FreePort().ToString(), ["GeoCorrEnable"] = "false",
        });
        // The X-ray line has two energies of 32 pixels: the first two bands of a measurement frame.
        Assert.Equal((32, 2), (camera.ImageWidth, camera.ImageHeight));
        // With 32 columns, the first 64 row-major values are exactly the first two rows of each
        // frame.
        var raw = Read("measurement").Select(f => Values(f).Take(64).ToArray()).ToList();
        Assert.All(Capture(camera, 5), f => Assert.Contains(raw, r => r.SequenceEqual(f)));
    }

    [Fact]
    public void TestConveyorAdvancesOnlyWhileItsBeltRuns()
    {
        var conveyor = new TestSampleMoverConveyor();
        conveyor.Initialize(new CommandArgs());
        // The first continuous move starts the belt; a second Move while it runs must throw.
        conveyor.Move(0, MotorDriveMode.Continuous, MotorDirection.Forward, 100, Time.TenSeconds);
        Assert.ThrowsAny<Exception>(() => conveyor.Move(0, MotorDriveMode.Continuous, MotorDirection.Forward, 100, Time.TenSeconds));
        Thread.Sleep(300);
        conveyor.Stop();
        // The short wait after Stop lets the belt come to rest before its position is read.
        Thread.Sleep(50);
        // 100 mm/s for 0.3 s.
        var stopped = conveyor.Position;
        // The range 10–60 around the nominal 30 mm allows for scheduler timing on a loaded
        // machine.
        Assert.InRange(stopped, 10, 60);
        Thread.Sleep(100);
        Assert.Equal(stopped, conveyor.Position);
    }
}
