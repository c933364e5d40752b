/*
 * Integration tests for the cameras that run without devices. Each camera is built by reflection
 * with a stub runtime, read through CameraReader, and checked against frames read straight from
 * the example raw files. The sample mover replays or synthesises frames at a position set through
 * its static Move. The data server and HAIP cameras receive frames over loopback sockets, and the
 * command, packet and stream clients are fed hand-made bytes or a simulated Cortex server. Example
 * is resolved from this source file's path at compile time, so the tests depend on the repository
 * layout rather than the working directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Runtime.ClientCamera;
using Jallavia.Breeze.Runtime.ClientCamera.ServerCamera;
using Jallavia.Breeze.Runtime.DataCamera;
using Jallavia.Breeze.Runtime.Haip;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// The cameras that need no hardware, created as CameraLoader creates them and read through
/// CameraReader, against the example measurement of the example workspace.
/// </summary>
public class HardwareFreeCameraTests
{
    /// <summary>
    /// A static readonly field, resolved once when the class is first used.
    /// </summary>
    private static readonly string Example = FindExample();

    // The example measurement lies in the repository beside this source file's folder.
    private static string FindExample([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "JallaviaBreezeRuntime", "workspace", "Data", "Simulator");

    private static string ExampleFile(string name) => Path.Combine(Example, name + ".raw");

    /// <summary>
    /// A stub runtime: events are collected under a lock because cameras may send them from their
    /// own threads, and GetCamera returns null.
    /// </summary>
    private sealed class TestRuntime : IRuntime
    {
        public readonly List<string> Events = [];
        public void SendEvent(string message, string eventName = "InitializationEvent", int eventCode = 6001, bool shouldLog = true)
        {
            lock (Events) Events.Add(message);
        }
        public ICamera GetCamera(int? id = null) => null!;
    }

    /// <summary>
    /// Activator picks the constructor that takes one IRuntime, and Initialize then applies the
    /// settings dictionary as command arguments.
    /// </summary>
    private static Camera Create(Type type, IRuntime runtime, Dictionary<string, string> args)
    {
        var camera = (Camera)Activator.CreateInstance(type, runtime)!;
        camera.Initialize(new CommandArgs(args));
        return camera;
    }

    /// <summary>
    /// Waits up to 30 seconds for count frames; an error from the reader is rethrown by the handler
    /// passed last.
    /// </summary>
    private static List<RawFrame> Capture(ICamera camera, int count)
    {
        var frames = new List<RawFrame>();
        Assert.True(new CameraReader().CaptureFrames(camera, count, false, frames.Add, () => { }, e => throw e)
            .Wait(TimeSpan.FromSeconds(30)));
        return frames;
    }

    /// <summary>
    /// Binding to port 0 lets the system choose a free port, which is read and then released for
    /// the camera under test.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Flattens the frame row by row: index i maps to row i / Columns and column i % Columns.
    /// Worked: with 4 columns, i = 6 reads row 1, column 2.
    /// </summary>
    private static float[] Values(RawFrame frame) =>
        Enumerable.Range(0, frame.Rows.Value * frame.Columns.Value).Select(i => frame[i / frame.Columns.Value, i % frame.Columns.Value]).ToArray();

    [Fact]
    public void CameraIndexSampleMoverReplaysTheFrameAtTheMotorPositionOrGeneratesStripes()
    {
        // Expected frames come straight from the raw files, independent of the camera's own
        // reading.
        var expected = new RawFile(ExampleFile("measurement")).ReadFrames();
        var dark = new RawFile(ExampleFile("darkref_measurement")).ReadFrames();
        using (var camera = Create(typeof(CameraIndexSampleMover), new TestRuntime(), new()
               {
                   ["RawFile"] = ExampleFile("measurement"), ["DarkRawFile"] = ExampleFile("darkref_measurement"),
               }))
        {
            // Move is static, so the position is shared across the process and must be set before
            // each capture.
            CameraIndexSampleMover.Move(12, 1000);
            Assert.Equal((32, 16), (camera.ImageWidth, camera.ImageHeight));
            Assert.Equal(Values(expected[12]), Values(Capture(camera, 1)[0]));
            // Beyond the recording the last frame repeats.
            CameraIndexSampleMover.Move(100, 1000);
            Assert.Equal(Values(expected[^1]), Values(Capture(camera, 1)[0]));

            // With the shutter closed, the camera serves the first dark reference frame instead.
            camera.CloseShutter();
            Assert.Equal(Values(dark[0]), Values(Capture(camera, 1)[0]));
        }

        // In Zebra mode each of the three rows of four pixels holds one band. With range 10-30 and
        // DataRange on, the band steps are 10, 20 and 30.
        using (var camera = Create(typeof(CameraIndexSampleMover), new TestRuntime(), new()
               {
                   ["Mode"] = "Zebra", ["ImageWidth"] = "4", ["ImageHeight"] = "3", ["MaxSignal"] = "500",
                   ["WavelengthRange"] = "10-30", ["DataRange"] = "true",
               }))
        {
            CameraIndexSampleMover.Move(12, 1000);
            var frame = Capture(camera, 1)[0];
            // Position 12 lies in a bright stripe: each band adds its step of the data range.
            Assert.Equal([510, 510, 510, 510, 520, 520, 520, 520, 530, 530, 530, 530], Values(frame));
            // Worked: position 5 lies in a dark stripe, so the rows hold the bare steps 10, 20 and
            // 30. At position 12 each row adds MaxSignal 500.
            CameraIndexSampleMover.Move(5, 1000);
            Assert.Equal([10, 10, 10, 10, 20, 20, 20, 20, 30, 30, 30, 30], Values(Capture(camera, 1)[0]));
        }
    }

    [Fact]
    public void DataServerCameraHandsOnTheFramesADataClientSends()
    {
        var expected = new RawFile(ExampleFile("measurement")).ReadFrames();
        var port = FreePort();
        using var camera = Create(typeof(DataServerCamera), new TestRuntime(), new()
        {
            ["Port"] = port.ToString(), ["HostIp"] = "127.0.0.1", ["Width"] = "32", ["Height"] = "16",
            ["Wavelength"] = "500;530", ["DataSize"] = "UINT16",
        });
        var frames = new List<RawFrame>();
        // The capture is started before the client connects; it completes after three frames.
        var capture = new CameraReader().CaptureFrames(camera, 3, false, frames.Add, () => { }, e => throw e);
        using (var client = new DataClient("127.0.0.1", port))
        {
            // The camera drops what arrives before its capture begins, so the client keeps sending.
            for (uint n = 0; !capture.IsCompleted && n < 2000; n++)
            {
                client.Send(expected[(int)(n % expected.Count)], n);
                Thread.Sleep(5);
            }
        }
        Assert.True(capture.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(3, frames.Count);
        // Each received frame must equal the recorded frame its number selects, n modulo the
        // recording length, so pixels and numbers stay paired.
        Assert.All(frames, f => Assert.Equal(Values(expected[(int)(f.FrameNumber % expected.Count)]), Values(f)));
        // The three frames are consecutive: their numbers relative to the first are 1 and 2,
        // whichever frame the capture began on.
        Assert.Equal([1, 2], frames.Skip(1).Select((f, i) => f.FrameNumber - frames[0].FrameNumber));
    }

    [Fact]
    public void DataServerCameraRefusesAPortInUse()
    {
        // The listener keeps the free port bound during Create, so the camera cannot take it and
        // initialisation throws CodedException.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            Assert.Throws<CodedException>(() => Create(typeof(DataServerCamera), new TestRuntime(), new()
            {
                ["Port"] = ((IPEndPoint)taken.LocalEndpoint).Port.ToString(), ["HostIp"] = "127.0.0.1", ["Width"] = "32",
                ["Height"] = "16", ["Wavelength"] = "500;530",
            }));
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void HaipCameraReadsTheSimulatedServersRampAsBandInterleavedLines()
    {
        // UseServerCameraForTest makes the camera talk to a simulated server on the given loopback
        // port; ModeId 0 gives a 10 by 10 image.
        using var camera = Create(typeof(HaipCamera), new TestRuntime(), new()
        {
            ["UseServerCameraForTest"] = "true", ["HostIp"] = "127.0.0.1", ["Port"] = FreePort().ToString(), ["ModeId"] = "0",
        });
        Assert.Equal((10, 10), (camera.ImageWidth, camera.ImageHeight));
        camera.FrameRate = 50;
        Assert.Equal(50, camera.FrameRate);

        var frames = Capture(camera, 2);
        // Frame numbers start at 1.
        Assert.Equal([1L, 2L], frames.Select(f => f.FrameNumber));
        // The server sends pixel after pixel with all bands (i = 10 pixel + band), rising to 1000 / 1.2.
        Assert.Equal(Enumerable.Range(0, 100).Select(i => (float)(short)(((i % 10) * 10 + i / 10) / 100d * 1000 / 1.2)), Values(frames[1]));
    }

    [Fact]
    public void CommandClientJoinsAReplyInTwoPiecesAndHandsOnANotificationNamingAWidth()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var notified = new List<string>();
        // The callback records each notification's method. AcceptTcpClient follows at once because
        // the client has already connected in its constructor.
        using var client = new CommandClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, m => notified.Add(m.Method));
        using var camera = listener.AcceptTcpClient();
        listener.Stop();
        var stream = camera.GetStream();
        // DisableStreaming completes only when its reply arrives, so it runs on a task while this
        // thread plays the camera.
        var sent = Task.Run(client.DisableStreaming);
        // The first request carries id 1, which the reply below answers.
        Assert.Contains("\"id\":1", new StreamReader(stream).ReadLine());
        const string reply = "{\"jsonrpc\":\"2.0\",\"result\":\"true\",\"id\":1}\r\n";
        // A notification and the first 20 bytes of the reply arrive together, and the rest follows
        // 300 ms later. The client must hold the partial line and join it before it can match id
        // 1.
        stream.Write(Encoding.ASCII.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"valueChanged\",\"params\":[\"camera.windowing.width\",\"1\",320]}\r\n" + reply[..20]));
        Thread.Sleep(300);
        stream.Write(Encoding.ASCII.GetBytes(reply[20..]));
        Assert.True(sent.Wait(TimeSpan.FromSeconds(5)));
        // Only the notification reaches the callback; the reply goes to the waiting call.
        Assert.Equal(["valueChanged"], notified);
    }

    [Fact]
    public void StreamPacketsOfAFrameWhoseLastPacketIsLostGiveNoFrameAndTheNextFrameWhole()
    {
        // As StreamClient joins it: the start marker and a 35-byte header, then 20 data bytes, in packets of 5.
        static byte[][] Packets(byte frameNumber)
        {
            // The data bytes encode the frame: frame 1 carries 20 to 39, and frame 2 carries 40 to
            // 59.
            var data = Enumerable.Range(0, 20).Select(i => (byte)(frameNumber * 20 + i)).ToArray();
            var header = new byte[35];
            // The start marker fills the first four bytes, and the frame number goes in the
            // eighth.
            new byte[] { 104, 221, 62, 244, 0, 0, 0, frameNumber }.CopyTo(header, 0);
            // Worked: 35 header bytes plus 5 data bytes, then three packets of 5, cover all 20
            // data bytes.
            return [[.. header, .. data[..5]], data[5..10], data[10..15], data[15..]];
        }
        // The values 35 and 20 match the header and data lengths the packets are built with.
        var handler = new PacketHandler(35, 50, 2, 20);
        var line = new PixelLineWithTimestamp(20, 0);
        var frames = new List<(long, string)>();
        // Frame 1 loses its last packet, and frame 2 then arrives whole.
        foreach (var packet in Packets(1)[..3].Concat(Packets(2)))
        {
            // Handle returns true when a frame is complete, with its number and data left in line.
            if (handler.Handle(line, packet, packet.Length)) frames.Add((line.FrameNumber, Convert.ToHexString(line.PixelData.Data, 0, 20)));
        }
        // Only frame 2, bytes 40 to 59, comes out: frame 1's partial data is neither handed on nor
        // mixed into frame 2.
        Assert.Equal([(2L, Convert.ToHexString(Enumerable.Range(40, 20).Select(i => (byte)i).ToArray()))], frames);
    }

    [Fact]
    public void SimulatedCortexServerStreamsToTheHostTheMulticastAddressSettingNames()
    {
        var expected = new RawFile(ExampleFile("measurement")).ReadFrames()[12];
        // The client is bound before the server starts, so the server's discovery message can be
        // received on loopback.
        using var discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, CameraDiscovery.DiscoveryPort));
        var camera = (Camera)Activator.CreateInstance(typeof(CameraIndexSampleMover), new TestRuntime())!;
        // The server is built over a sample mover that was never initialised and announces the
        // address MulticastAddress names, here loopback.
        var server = new ServerCameraRpc20(new CommandArgs(new Dictionary<string, string>
        {
            ["RawFile"] = ExampleFile("measurement"), ["MulticastAddress"] = "127.0.0.1", ["CameraName"] = "Loopback",
        }), camera, "[1]", "[1]");
        try
        {
            CameraIndexSampleMover.Move(12, 1000);
            var received = discovery.ReceiveAsync();
            Assert.True(received.Wait(TimeSpan.FromSeconds(5)));
            // The discovery message names the camera, its multicast address and its RPC port.
            var message = DiscoveryMessage.FromJson(Encoding.UTF8.GetString(received.Result.Buffer));
            Assert.Equal(("Loopback", "127.0.0.1"), (message.System!.Name, message.Services!.Multicast!.Address));
            using (var rpc = new TcpClient("127.0.0.1", message.Services.Rpc!.Port))
            {
                // The example's 16-bit pixels.
                rpc.GetStream().Write(Encoding.ASCII.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"cortex.get\",\"params\":[\"camera.data.bitsperpixel\"],\"id\":1}\r\n"));
                Assert.Contains("\"result\":\"16\"", new StreamReader(rpc.GetStream()).ReadLine());
            }

            // FrameSize times two gives room for the 16-bit pixels the RPC call reported.
            var client = new StreamClient(message.Services.Multicast.Address!, (int)message.Services.Multicast.Port!, "127.0.0.1",
                expected.FrameSize * 2, 10, camera, 5000, e => throw e);
            client.Start();
            server.EnableStreaming();
            PixelLineWithTimestamp? line = null;
            // Lines come once the server's capture has begun.
            for (var i = 0; i < 5000 && line == null; i++)
            {
                line = client.NextPixelLine();
                Thread.Sleep(1);
            }
            Assert.NotNull(line);
            var frame = RawHelper.CreateFrame(DataSize.UINT16, expected.Rows, expected.Columns, expected.BandNames);
            // The line is read as band interleaved by line, in little-endian order, and must
            // reproduce frame 12 of the recording.
            frame.CopyFromBuffer(line, Interleave.Bil, ByteOrder.LittleEndian);
            Assert.Equal(Values(expected), Values(frame));
            server.DisableStreaming();
            client.Stop();
        }
        finally
        {
            // The server is disposed first, then the camera it was built over, even if an assert
            // fails.
            server.Dispose();
            camera.Dispose();
        }
    }
}
