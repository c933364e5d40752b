/*
 * Integration tests that drive a runtime over a private copy of the example workspace through its
 * GetProperty, SetProperty, StartDiagnostic and StopDiagnostic commands. The capture test streams
 * simulator frames to a loopback TCP client while feeding the prediction loggers by hand, then
 * checks both the console summaries and the CSV file the diagnostic writes. The property test
 * writes back every value it changes. The /TEST switch is checked by starting the built program as
 * a child process with its own home folder. Dispose releases the runtime before it deletes the
 * workspace folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// Diagnostics, the performance properties and the /TEST switch, on a runtime over a copy of the example
/// workspace with the simulator camera initialised behind the licence gate.
/// </summary>
public class DiagnosticJobTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the copied workspace with its three
    /// free ports exists when RuntimeOver opens it.
    /// </summary>
    private readonly string _workspace = RuntimeServerTests.CopyExampleWorkspace(
        RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort());
    private readonly Runtime _runtime;

    public DiagnosticJobTests()
    {
        _runtime = CommandTests.RuntimeOver(_workspace);
    }

    public void Dispose()
    {
        _runtime.Dispose();
        Directory.Delete(_workspace, true);
    }

    private CommandResult Run(string command, string arguments = "") => CommandTests.Run(_runtime, command, arguments);

    /// <summary>
    /// Every argument string here begins with a comma; the property value is taken from the reply's
    /// Message.
    /// </summary>
    private string Get(string property) => Run("GetProperty", $",\"Property\":\"{property}\"").Message;

    /// <summary>
    /// Each set is asserted, so a rejected value fails the test at once.
    /// </summary>
    private void Set(string property, string value) => Assert.True(Run("SetProperty", $",\"{property}\":\"{value}\"").Success);

    /// <summary>
    /// The camera feeds the camera logger and the stream server the output logger, as a capture does.
    /// Prediction (BreezeApi) is behind the licence, so the FPS and object loggers are fed per handed-on
    /// frame as PredictSession and EvaluateWorker feed them (queue size 2, 3 ms per frame).
    /// </summary>
    [Fact]
    public void ACaptureOfMoreThanFiveSecondsIsLoggedAndWrittenPerStreamedFrameAtTheFrameRatio()
    {
        var file = Path.Combine(_workspace, "diagnostics", "run.csv");
        // An empty File argument is refused with this exact message, and no diagnostic is started.
        var refused = Run("StartDiagnostic", ",\"File\":\"\"");
        Assert.Equal((false, "Argument File is null or empty"), (refused.Success, refused.Message));
        Assert.True(Run("StartDiagnostic", $",\"File\":\"{file}\"").Success);

        // The simulator camera replays the workspace's simulator data at 200 fps, using the camera
        // settings the runtime reloads.
        ICamera camera = _runtime.CameraLoader.InitializeCamera(new CommandArgs(new Dictionary<string, string>
        {
            ["DeviceName"] = "SimulatorCamera", ["FrameRate"] = "200",
            ["TestDataFolder"] = Path.Combine(_workspace, "Data", "Simulator"),
        }), _runtime.ReloadCameraSetting());
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, _runtime.Workspace.RuntimeSettings.StreamPort);
        // The stream is drained in the background so the server's sends do not back up.
        _ = client.GetStream().CopyToAsync(Stream.Null);
        // Frames broadcast before the server sees the client would not reach it, so the test waits
        // up to five seconds for the client to register.
        Assert.True(SpinWait.SpinUntil(() => _runtime.CameraLoader.Server.HasClients, 5000));

        var console = new StringWriter();
        var previousOut = Console.Out;
        // TextWriter.Synchronized guards the shared StringWriter against writes from more than one
        // thread.
        Console.SetOut(TextWriter.Synchronized(console));
        var diagnostics = DiagnosticManager.GetInstance();
        var frameNumbers = new List<long>();
        long objectNumber = 0;
        // FrameRatio 0.5 hands on every second frame. Finally sets it back to 1 even if the
        // capture fails.
        Set("FrameRatio", "0.5");
        try
        {
            Assert.Equal("0.5", Get("FrameRatio"));
            // 1100 camera frames at 200 fps, every second one handed on.
            Assert.True(new CameraReader().CaptureFrames(camera, 1100, false, frame =>
            {
                // Frame numbers are kept for comparison with the CSV rows. The value 30_000 shows
                // up as processing time 3, which matches 100-nanosecond ticks for 3 ms.
                frameNumbers.Add(frame.PixelLine.FrameNumber);
                diagnostics.FpsLogger.OnFrame(frame.PixelLine.FrameNumber, 2, 30_000);
                diagnostics.ObjectLogger.OnFrame(objectNumber++, 2, 30_000);
                _runtime.BroadcastRawPixelLine(frame.PixelLine);
            }, () => { }, e => throw e).Wait(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            Set("FrameRatio", "1");
            Console.SetOut(previousOut);
        }

        var printed = console.ToString();
        // Each pattern matches one console summary. The fixed numbers are the queue size 2 and
        // processing time 3 fed above, and the camera buffer and missing lines stay at 0.
        Assert.Matches(@"Camera \d+ frames at \d+ fps \(Buffer: 0 < 0 < 0, Missing lines: 0\)", printed);
        Assert.Matches(@"Predicted \d+ frames at \d+ fps \(Queue: 2 < 2 < 2, Processing time: 3\)", printed);
        Assert.Matches(@"Object \d+ analysed \(Object queue: 2 < 2 < 2, Processing time: 3\)", printed);
        Assert.Matches(@"Out \d+ frames at \d+ fps \(Delta: [\d.]+ < [\d.]+ < [\d.]+, In: [\d.]+ < [\d.]+ < [\d.]+, Out: ", printed);
        var cameraFps = int.Parse(Regex.Match(printed, @"Camera \d+ frames at (\d+) fps").Groups[1].Value);
        var outFps = int.Parse(Regex.Match(printed, @"Out \d+ frames at (\d+) fps").Groups[1].Value);
        // Worked: near 200 camera fps, the output runs near 100 fps, so outFps must lie within 10
        // of half the printed camera rate.
        Assert.InRange(outFps, cameraFps / 2 - 10, cameraFps / 2 + 10);

        Assert.True(Run("StopDiagnostic").Success);
        // After StopDiagnostic the file holds a header line, then one row per streamed frame.
        var lines = File.ReadAllLines(file);
        Assert.Equal("Index;Seconds;FrameNumber;DroppedFrames;BufferSize;QueueSize;CameraProcessTimeMs;" +
                     "CameraDeltaToPreviousFrameMs;InDiffMs;OutDiffMs;DeltaMs;TransferTimeMs;PredictionTimeMs", lines[0]);
        Assert.Equal(550, frameNumbers.Count);
        // Worked: 550 streamed frames plus the header give 551 lines.
        Assert.Equal(frameNumbers.Count + 1, lines.Length);
        var rows = lines.Skip(1).Select(l => l.Split(';')).ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Every second camera frame is streamed, so each one after the first shows one dropped.
            Assert.Equal((i + 1).ToString(), row[0]);
            Assert.Equal(frameNumbers[i].ToString(), row[2]);
            Assert.Equal(i == 0 ? "0" : "1", row[3]);
            // BufferSize, QueueSize, CameraProcessTimeMs, CameraDeltaToPreviousFrameMs and
            // PredictionTimeMs stay at 0, 2, 0, 0 and 3 in every row.
            Assert.Equal(("0", "2", "0", "0", "3"), (row[4], row[5], row[6], row[7], row[12]));
            if (i > 0)
                Assert.True(double.Parse(rows[i - 1][1], CultureInfo.InvariantCulture) <= double.Parse(row[1], CultureInfo.InvariantCulture));
        }
        // InDiffMs starts at 0 on the first row.
        Assert.Equal("0", rows[0][8]);
        // Worked: 550 frames at about 100 fps take roughly 5.5 seconds, so the last Seconds value
        // must fall between 5 and 15.
        Assert.InRange(double.Parse(rows[^1][1], CultureInfo.InvariantCulture), 5, 15);

        // Stopped: frames are no longer recorded and a second stop writes nothing.
        File.Delete(file);
        // Three more lines are broadcast after the stop to show that the loggers no longer collect
        // entries.
        Assert.True(new CameraReader().CaptureLines(ref camera, 3, _runtime.BroadcastRawPixelLine).Wait(TimeSpan.FromSeconds(10)));
        Assert.Empty(diagnostics.OutLogger.TimeInfos);
        Assert.Empty(diagnostics.CameraLogger.LogInfos);
        Run("StopDiagnostic");
        Assert.False(File.Exists(file));
        client.Close();
    }

    // Held in a field (set outside the test's frame) so that only dropping it and ForceGC free it.
    private byte[]? _block;

    /// <summary>
    /// NoInlining keeps the allocation in its own frame, so no local in the test method can keep
    /// the array alive once _block is cleared.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Hold() => _block = new byte[200_000_000];

    [Fact]
    public void PerformanceAndMemoryPropertiesAreSetAndReadBack()
    {
        // Every current value is read first and written back in finally, so later tests see the
        // workspace settings unchanged.
        var keys = new[] { "PredictorThreads", "PredictorBlockFactor", "OnnxThreads", "OnnxGlobalsThreadsIntra", "OnnxGlobalsThreadsInter", "OnnxGlobalsSpinWait" };
        var before = keys.ToDictionary(k => k, Get);
        try
        {
            // Each key gets a distinct value in order, so a mix-up between keys shows on
            // read-back.
            var values = new[] { "3", "5", "2", "4", "6", "True" };
            for (var i = 0; i < keys.Length; i++)
                Set(keys[i], values[i]);
            Assert.Equal(values, keys.Select(Get));
        }
        finally
        {
            foreach (var (key, value) in before)
                Set(key, value);
        }

        // No MKL here: the managed provider; no ini file nor CUDA libraries beside the program.
        Assert.Equal("Managed", Get("MatrixNativeProvider"));
        Assert.Equal("Please install CUDA using the enable-cuda.sh script", Get("HardwareSettings"));

        // Worked: a 200,000,000-byte block lifts MemoryUsage above 200 million. After the block is
        // dropped and ForceGC runs, usage must fall by more than 150 million, which leaves margin
        // for other allocations.
        Hold();
        var used = long.Parse(Get("MemoryUsage"));
        Assert.True(used > 200_000_000);
        _block = null;
        Set("ForceGC", "");
        var after = long.Parse(Get("MemoryUsage"));
        Assert.True(after < used - 150_000_000, $"{used} {after}");

        // MemoryDump returns the path of a dump written to the temp folder and named with this
        // process id; finally deletes it.
        var dump = Get("MemoryDump");
        try
        {
            Assert.StartsWith(Path.GetTempPath(), dump);
            Assert.Contains($"BreezeRuntime_{Environment.ProcessId}_", dump);
            using var stream = File.OpenRead(dump);
            var magic = new byte[4];
            stream.ReadExactly(magic);
            // The first four bytes must be 0x7F followed by E, L, F, the ELF magic, so the dump is
            // an ELF core file.
            Assert.Equal("\u007fELF", Encoding.ASCII.GetString(magic));
        }
        finally
        {
            File.Delete(dump);
        }
    }

    /// <summary>The /TEST switch through the built program as a child process.</summary>
    [Fact]
    public void TestSwitchRunsTheManagedBenchmarkAndReportsTheMissingPhotonFocusCamera()
    {
        // A private home folder keeps the child program's user files inside the workspace, which
        // Dispose deletes.
        var home = Directory.CreateDirectory(Path.Combine(_workspace, "home")).FullName;
        // MKL,PF asks for two benchmarks in one run.
        var (code, output) = RunProgram(home, "/TEST:MKL,PF");
        Assert.Matches(@"Managed: [\d.]+ms", output);
        // No MKL native provider is installed, so the second solve is refused and the run ends with 255.
        Assert.Contains("NotSupportedException", output);
        // The run stops at the first failure: there is no MKL timing, and the PF check never
        // starts.
        Assert.DoesNotContain("MKL: ", output);
        Assert.DoesNotContain("Photonfocus", output);
        // Both runs end with code 255 after their exception.
        Assert.Equal(255, code);

        (code, output) = RunProgram(home, "/TEST:PF");
        // With PF alone, the camera search finds nothing, and the IndexOutOfRangeException that
        // follows ends the run before any initialisation.
        Assert.Contains("Make sure the camera is connected and available", output);
        Assert.DoesNotContain("Found camera at", output);
        Assert.Contains("IndexOutOfRangeException", output);
        Assert.DoesNotContain("Initializing", output);
        Assert.Equal(255, code);
    }

    /// <summary>
    /// Output is gathered into the builder, which is read after ExitCode has returned the child's
    /// code.
    /// </summary>
    private static (int, string) RunProgram(string home, params string[] args)
    {
        var output = new System.Text.StringBuilder();
        var code = RuntimeServerTests.ExitCode(RuntimeServerTests.StartProgram(home, output, args));
        return (code, output.ToString());
    }
}
