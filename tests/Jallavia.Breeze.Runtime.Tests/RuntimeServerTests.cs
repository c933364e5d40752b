/*
 * Tests the runtime end to end over loopback TCP. Each test copies the example workspace to a
 * temporary folder, with ports from FreePort patched into BreezeProperties.xml. It then either
 * builds a Runtime in this process or starts the built program with dotnet. Commands go out as one
 * JSON line on the command port, and Send reads exactly one JSON reply line, so replies must come
 * back in request order. Events are read line by line from the event port, skipping whatever
 * arrives before the awaited one, and ExitCode bounds each wait for a child process at 30 seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Workspace;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// The runtime started as Program starts it, on free ports of a copy of the example workspace,
/// driven over TCP as a client does.
/// </summary>
public class RuntimeServerTests
{
    /// <summary>
    /// Binding to port 0 lets the system pick a free loopback port; the listener is stopped at once
    /// so the runtime can bind that number, which is only read here, not held.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// CallerFilePath fills here with this source file's path at compile time, so the example
    /// workspace is found relative to the test sources (two folders up, then
    /// JallaviaBreezeRuntime/workspace), not relative to the build output.
    /// </summary>
    internal static string CopyExampleWorkspace(int commandPort, int eventPort, int streamPort,
        [CallerFilePath] string here = "")
    {
        var source = Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "JallaviaBreezeRuntime", "workspace");
        // A new GUID-named folder under the temp path keeps tests from sharing files; each caller
        // deletes it in its finally block.
        var target = Path.Combine(Path.GetTempPath(), "ws-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Relative paths are kept so subfolders such as Data/Runtime are recreated;
            // CreateDirectory does nothing when the folder already exists.
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var properties = Path.Combine(target, "BreezeProperties.xml");
        // Each Replace matches the element with its default value up to the start of the closing
        // tag, so only that element changes; if the file held another value, nothing would be
        // replaced and the runtime would use the file's own port.
        File.WriteAllText(properties, File.ReadAllText(properties)
            .Replace("<commandPort>2000<", $"<commandPort>{commandPort}<")
            .Replace("<eventPort>2500<", $"<eventPort>{eventPort}<")
            .Replace("<streamPort>3000<", $"<streamPort>{streamPort}<"));
        return target;
    }

    /// <summary>
    /// The 20 second ReadTimeout makes a read that gets no line throw an IOException instead of
    /// blocking forever; AutoFlush sends each WriteLine at once and NewLine ends every request with
    /// CR LF.
    /// </summary>
    private static StreamReader Connect(int port, out StreamWriter writer)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var stream = client.GetStream();
        stream.ReadTimeout = 20000;
        writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
        return new StreamReader(stream);
    }

    /// <summary>
    /// Assumes one reply line per request: a command answered with several lines, or none, would
    /// leave later Send calls reading the wrong reply or timing out.
    /// </summary>
    private static JsonElement Send(StreamReader reader, StreamWriter writer, string line)
    {
        writer.WriteLine(line);
        return JsonDocument.Parse(reader.ReadLine()!).RootElement;
    }

    [Fact]
    public void CommandsAreAnsweredByIdEventsBroadcastCameraRefusedByTheLicenceAndExitStops()
    {
        var workspace = CopyExampleWorkspace(FreePort(), FreePort(), FreePort());
        var cancel = new CancellationTokenSource();
        // The runtime gets the workspace through HandOver and the test's own
        // CancellationTokenSource, which the Exit command is checked to cancel below.
        var owned = new OwnedDisposable<IWorkspace>(() => new DefaultWorkspace(new WorkspacePath(workspace), false));
        var runtime = new Runtime(owned.HandOver(), new EventServerOptions(), CameraTypes.ProductionCameraTypes,
            cancellationTokenSource: cancel);
        try
        {
            runtime.Start();
            var settings = runtime.Workspace.RuntimeSettings;
            // The event connection is opened before any command so that the later SendEvent
            // broadcast has a listener; its writer is discarded since only reading is needed.
            using var events = Connect(settings.EventPort, out _);
            using var commands = Connect(settings.CommandPort, out var writer);

            // The Id is sent as the number 7 but is read back as the string "7".
            var status = Send(commands, writer, "{\"Command\":\"GetStatus\",\"Id\":7}");
            Assert.Equal("7", status.GetProperty("Id").GetString());
            Assert.True(status.GetProperty("Success").GetBoolean());
            // Message is itself a JSON string, so it is parsed a second time to read State.
            Assert.Equal("Idle", JsonDocument.Parse(status.GetProperty("Message").GetString()!).RootElement.GetProperty("State").GetString());

            var unknown = Send(commands, writer, "{\"Command\":\"Nope\",\"Id\":\"8\"}");
            Assert.False(unknown.GetProperty("Success").GetBoolean());
            Assert.Equal("Command Nope not found", unknown.GetProperty("Message").GetString());

            // A line that is not JSON still gets exactly one reply, with Id -1 and Success false,
            // so the same connection keeps working for the commands after it.
            var notJson = Send(commands, writer, "not json");
            Assert.Equal("-1", notJson.GetProperty("Id").GetString());
            Assert.False(notJson.GetProperty("Success").GetBoolean());

            // The refusal is reported through the Error property as well as Success false.
            var camera = Send(commands, writer, "{\"Command\":\"InitializeCamera\",\"Id\":\"9\"}");
            Assert.False(camera.GetProperty("Success").GetBoolean());
            Assert.Equal("InvalidLicense", camera.GetProperty("Error").GetString());

            Assert.True(Send(commands, writer, "{\"Command\":\"SendEvent\",\"Id\":\"10\",\"Name\":\"Hello\",\"Message\":\"there\"}")
                .GetProperty("Success").GetBoolean());
            string? line;
            // Lines before the Hello event are skipped; if the stream ends first, line is null and
            // Assert.Contains fails.
            while ((line = events.ReadLine()) != null && !line.Contains("\"Hello\"")) { }
            Assert.Contains("there", line);

            Assert.True(Send(commands, writer, "{\"Command\":\"Exit\",\"Id\":\"11\"}").GetProperty("Success").GetBoolean());
            // Exit is answered first; the test then waits up to 20 seconds for the cancellation
            // source it passed in to be signalled.
            Assert.True(cancel.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            // Dispose and the removal of the copied workspace run even after a failed assert.
            runtime.Dispose();
            Directory.Delete(workspace, true);
        }
    }

    /// <summary>Runs the built program with a home folder of its own (pid file, no licence).</summary>
    internal static Process StartProgram(string home, System.Text.StringBuilder output, params string[] args)
    {
        // The assembly holding Program is run through dotnet with the given switches; HOME points
        // at the test's folder so the pid file is written there.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = home;
        var process = Process.Start(info)!;
        // The handlers run on other threads, so appends to the shared StringBuilder are locked;
        // the tests read it only after ExitCode has waited for the process.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    internal static int ExitCode(Process process)
    {
        // Waits at most 30 seconds and kills a hung process before the assert fails, so it does
        // not outlive the test; the second WaitForExit, without a timeout, also waits until
        // redirected output has been read to its end.
        var exited = process.WaitForExit(30000);
        if (!exited) process.Kill();
        Assert.True(exited);
        process.WaitForExit();
        return process.ExitCode;
    }

    private static StreamReader ConnectWhenUp(int port, out StreamWriter writer)
    {
        // Retries every 100 ms while the program starts: the exception filter holds only for i
        // below 300, so after about 30 seconds the SocketException reaches the test.
        for (var i = 0; ; i++)
        {
            try { return Connect(port, out writer); }
            catch (SocketException) when (i < 300) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Sends the signal with the kill command, which must exist on the system; WaitForExit waits
    /// for kill itself, not for the target process.
    /// </summary>
    private static void Signal(Process process, string signal) =>
        Process.Start("kill", [signal, process.Id.ToString()])!.WaitForExit();

    /// <summary>
    /// Returns the first line containing text, or null if the stream ends first; a silent stream
    /// throws after the 20 second read timeout.
    /// </summary>
    private static string ReadUntil(StreamReader reader, string text)
    {
        string? line;
        while ((line = reader.ReadLine()) != null && !line.Contains(text)) { }
        return line!;
    }

    [Fact]
    public void SwitchesSetWorkspaceThreadsLogLevelProductPingAndOutboundEventsAndExitEndsWithZero()
    {
        // The command and event ports are kept because the test connects to them itself; the
        // stream port only has to be free.
        int commandPort = FreePort(), eventPort = FreePort();
        var workspace = CopyExampleWorkspace(commandPort, eventPort, FreePort());
        var home = Directory.CreateDirectory(Path.Combine(workspace, "home")).FullName;
        // The test's own listener plays the event server that /e: points the program at, and the
        // program connects out to it.
        var eventServer = new TcpListener(IPAddress.Loopback, 0);
        eventServer.Start();
        var output = new System.Text.StringBuilder();
        var process = StartProgram(home, output, "/w:" + workspace, "/t:3", "/logLevel:Debug", "/s:abc", "/product:Breeze",
            "/ping:1", "/f:false", "/e:127.0.0.1:" + ((IPEndPoint)eventServer.LocalEndpoint).Port);
        try
        {
            using var commands = ConnectWhenUp(commandPort, out var writer);
            using var events = Connect(eventPort, out _);
            var outbound = eventServer.AcceptTcpClientAsync();
            Assert.True(outbound.Wait(20000));
            outbound.Result.GetStream().ReadTimeout = 20000;
            var eventServerReader = new StreamReader(outbound.Result.GetStream());
            // The first line the program sends out on that connection carries
            // BreezeRuntimeStarted.
            Assert.Contains("BreezeRuntimeStarted", eventServerReader.ReadLine());
            // Input written back to the program here is what the CPU check below measures the cost
            // of.
            outbound.Result.GetStream().Write("hello\r\n"u8);
            // With /ping:1, Ping events appear on the event port, and waiting for one shows events
            // are flowing.
            ReadUntil(events, "\"Ping\"");

            // While running, the pid file under HOME/.jallavia/Breeze holds the child's process
            // id.
            Assert.Equal(process.Id.ToString(), File.ReadAllText(Path.Combine(home, ".jallavia", "Breeze", "runtime.pid")));
            // /product:Breeze comes back as the Source property, /t:3 as PredictorThreads and /w:
            // as the workspace path.
            Assert.Equal("Breeze", Send(commands, writer, "{\"Command\":\"GetProperty\",\"Id\":1,\"Property\":\"Source\"}").GetProperty("Message").GetString());
            Assert.Equal("3", Send(commands, writer, "{\"Command\":\"GetProperty\",\"Id\":2,\"Property\":\"PredictorThreads\"}").GetProperty("Message").GetString());
            Assert.Equal(workspace, Send(commands, writer, "{\"Command\":\"GetWorkspacePath\",\"Id\":3}").GetProperty("Message").GetString());
            Assert.True(Send(commands, writer, "{\"Command\":\"AbortProgress\",\"Id\":4}").GetProperty("Success").GetBoolean());

            // What the event server sent is dropped without keeping a core busy.
            var cpu = process.TotalProcessorTime;
            // Less than 500 ms of processor time over one idle second means the received input
            // does not keep a loop spinning; Refresh drops cached process information before the
            // second reading.
            Thread.Sleep(1000);
            process.Refresh();
            Assert.True(process.TotalProcessorTime - cpu < TimeSpan.FromMilliseconds(500));

            // /f:false: a new workflow file gives no WorkflowListChanged before the marker event.
            File.WriteAllText(Path.Combine(workspace, "Data", "Runtime", "New.xml"), "<workflow/>");
            // The half-second pause gives any file watcher time to report before the marker is
            // sent.
            Thread.Sleep(500);
            Send(commands, writer, "{\"Command\":\"SendEvent\",\"Id\":5,\"Name\":\"Marker\",\"Message\":\"m\"}");
            string? line;
            // Every event line up to the Marker is checked, so a WorkflowListChanged anywhere
            // before it fails the test.
            while ((line = events.ReadLine()) != null && !line.Contains("\"Marker\""))
                Assert.DoesNotContain("WorkflowListChanged", line);
            // The marker also reaches the outbound event server, so SendEvent output goes there as
            // well as to the event port.
            Assert.NotNull(ReadUntil(eventServerReader, "\"Marker\""));

            Send(commands, writer, "{\"Command\":\"Exit\",\"Id\":6}");
            // Exit code 0, the pid file gone and the Session line for /s:abc in the captured
            // output are all checked after the program ends.
            Assert.Equal(0, ExitCode(process));
            Assert.False(File.Exists(Path.Combine(home, ".jallavia", "Breeze", "runtime.pid")));
            Assert.Contains("Session: abc", output.ToString());
        }
        finally
        {
            // Kill only if still running, since the process has already exited on the normal path
            // or been killed by ExitCode.
            if (!process.HasExited) process.Kill();
            eventServer.Stop();
            Directory.Delete(workspace, true);
        }
    }

    [Fact]
    public void SignalsEndWithZeroMissingPropertiesWithOneTestReturnsAtOnceAndABadSwitchWith255()
    {
        int commandPort = FreePort();
        var workspace = CopyExampleWorkspace(commandPort, FreePort(), FreePort());
        var home = Directory.CreateDirectory(Path.Combine(workspace, "home")).FullName;
        try
        {
            // Each signal gets a fresh process on the same workspace and ports; the previous one
            // has exited, so the ports are free again.
            foreach (var signal in new[] { "-TERM", "-INT" })
            {
                var process = StartProgram(home, new System.Text.StringBuilder(), "/w:" + workspace);
                // One connection, closed at once, only shows that the program is listening.
                ConnectWhenUp(commandPort, out _).Dispose();
                Thread.Sleep(500); // the signal handlers are set up just after the ports
                Signal(process, signal);
                Assert.Equal(0, ExitCode(process));
            }

            var output = new System.Text.StringBuilder();
            // With /TEST:None the program returns 0 without printing the Ports: line.
            Assert.Equal(0, ExitCode(StartProgram(home, output, "/TEST:None", "/w:" + workspace)));
            Assert.DoesNotContain("Ports:", output.ToString());

            // An unparseable value for /f gives exit code 255.
            Assert.Equal(255, ExitCode(StartProgram(home, new System.Text.StringBuilder(), "/w:" + workspace, "/f:maybe")));

            // Without BreezeProperties.xml, start-up fails with exit code 1 and a message naming
            // the file.
            File.Delete(Path.Combine(workspace, "BreezeProperties.xml"));
            output.Clear();
            Assert.Equal(1, ExitCode(StartProgram(home, output, "/w:" + workspace)));
            Assert.Contains("BreezeProperties.xml is missing", output.ToString());
        }
        finally
        {
            Directory.Delete(workspace, true);
        }
    }

    [Fact]
    public void AddedWorkflowFileIsAnnouncedAndServiceFindsItsWorkflowByNameOrIdBeforeTheLicenceGate()
    {
        var workspace = CopyExampleWorkspace(FreePort(), FreePort(), FreePort());
        var home = Directory.CreateDirectory(Path.Combine(workspace, "home")).FullName;
        // Unlike the first test, DefaultWorkspace gets no second argument here and the runtime no
        // cancellation source.
        var owned = new OwnedDisposable<IWorkspace>(() => new DefaultWorkspace(new WorkspacePath(workspace)));
        var runtime = new Runtime(owned.HandOver(), new EventServerOptions(), CameraTypes.ProductionCameraTypes);
        try
        {
            runtime.Start();
            using (var events = Connect(runtime.Workspace.RuntimeSettings.EventPort, out _))
            {
                Thread.Sleep(200);
                File.WriteAllText(Path.Combine(workspace, "Data", "Runtime", "New.xml"), "<workflow/>");
                // Here, adding a workflow file under Data/Runtime is announced with
                // WorkflowListChanged on the event port.
                Assert.NotNull(ReadUntil(events, "WorkflowListChanged"));
            }
            runtime.Dispose();

            var configuration = Path.Combine(workspace, "configuration.yaml");
            // Each case writes a configuration and runs /SERVICE, which exits with 255 every time.
            // Lookup by name and by id both succeed and stop at the licence check, an unknown name
            // fails the lookup, and an unknown key fails reading.
            foreach (var (workflow, expected) in new[]
                     {
                         ("name: Example index", "No licence file"),
                         ("id: 5f0c2a7e9b3d4c1e8a6f2b0d9e7c4a13", "No licence file"),
                         ("name: Nope", "Could not find workflow"),
                         ("name: Example index\n  bogus: 1", "Property 'bogus' not found"),
                     })
            {
                // The workflow text sits at a two-space indent, so the embedded newline in the
                // bogus case adds a second key under workflow, next to name.
                File.WriteAllText(configuration, $"workflow:\n  {workflow}\n  commands:\n    - TakeDarkReference\n");
                var output = new System.Text.StringBuilder();
                Assert.Equal(255, ExitCode(StartProgram(home, output, "/w:" + workspace, "/SERVICE")));
                Assert.Contains(expected, output.ToString());
            }
        }
        finally
        {
            runtime.Dispose();
            Directory.Delete(workspace, true);
        }
    }
}
