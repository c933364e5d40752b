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
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string CopyExampleWorkspace(int commandPort, int eventPort, int streamPort,
        [CallerFilePath] string here = "")
    {
        var source = Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "003_JallaviaBreezeRuntime", "workspace");
        var target = Path.Combine(Path.GetTempPath(), "ws-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var properties = Path.Combine(target, "BreezeProperties.xml");
        File.WriteAllText(properties, File.ReadAllText(properties)
            .Replace("<commandPort>2000<", $"<commandPort>{commandPort}<")
            .Replace("<eventPort>2500<", $"<eventPort>{eventPort}<")
            .Replace("<streamPort>3000<", $"<streamPort>{streamPort}<"));
        return target;
    }

    private static StreamReader Connect(int port, out StreamWriter writer)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var stream = client.GetStream();
        stream.ReadTimeout = 20000;
        writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
        return new StreamReader(stream);
    }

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
        var owned = new OwnedDisposable<IWorkspace>(() => new DefaultWorkspace(new WorkspacePath(workspace), false));
        var runtime = new Runtime(owned.HandOver(), new EventServerOptions(), CameraTypes.ProductionCameraTypes,
            cancellationTokenSource: cancel);
        try
        {
            runtime.Start();
            var settings = runtime.Workspace.RuntimeSettings;
            using var events = Connect(settings.EventPort, out _);
            using var commands = Connect(settings.CommandPort, out var writer);

            var status = Send(commands, writer, "{\"Command\":\"GetStatus\",\"Id\":7}");
            Assert.Equal("7", status.GetProperty("Id").GetString());
            Assert.True(status.GetProperty("Success").GetBoolean());
            Assert.Equal("Idle", JsonDocument.Parse(status.GetProperty("Message").GetString()!).RootElement.GetProperty("State").GetString());

            var unknown = Send(commands, writer, "{\"Command\":\"Nope\",\"Id\":\"8\"}");
            Assert.False(unknown.GetProperty("Success").GetBoolean());
            Assert.Equal("Command Nope not found", unknown.GetProperty("Message").GetString());

            var notJson = Send(commands, writer, "not json");
            Assert.Equal("-1", notJson.GetProperty("Id").GetString());
            Assert.False(notJson.GetProperty("Success").GetBoolean());

            var camera = Send(commands, writer, "{\"Command\":\"InitializeCamera\",\"Id\":\"9\"}");
            Assert.False(camera.GetProperty("Success").GetBoolean());
            Assert.Equal("InvalidLicense", camera.GetProperty("Error").GetString());

            Assert.True(Send(commands, writer, "{\"Command\":\"SendEvent\",\"Id\":\"10\",\"Name\":\"Hello\",\"Message\":\"there\"}")
                .GetProperty("Success").GetBoolean());
            string? line;
            while ((line = events.ReadLine()) != null && !line.Contains("\"Hello\"")) { }
            Assert.Contains("there", line);

            Assert.True(Send(commands, writer, "{\"Command\":\"Exit\",\"Id\":\"11\"}").GetProperty("Success").GetBoolean());
            Assert.True(cancel.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            runtime.Dispose();
            Directory.Delete(workspace, true);
        }
    }
}
