/*
 * Exercises device drivers without their hardware. An HTTP sample mover talks to an in-process
 * HttpListener that records each request and answers with a scripted reply. Camera and motor
 * drivers are initialised with no device attached and must fail with their own exception types and
 * messages. A bad-pixel map repairs a small sample buffer. Every driver gets its settings through
 * the Args helper as a CommandArgs dictionary.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.Dorvolor;
using Jallavia.Hardware.IDS;
using Jallavia.Hardware.InnoSpec;
using Jallavia.Hardware.Jallavia;

namespace Jallavia.Breeze.Runtime.Tests;

public class DeviceDriverTests
{
    /// <summary>
    /// Turns key/value pairs into a CommandArgs dictionary; ToDictionary throws ArgumentException
    /// if a key is repeated.
    /// </summary>
    private static CommandArgs Args(params (string Key, string Value)[] arguments) =>
        new(arguments.ToDictionary(a => a.Key, a => a.Value));

    [Fact]
    public void HttpSampleMoverPostsItsCommandsAsJsonAndReportsErrorReplies()
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped again so
        // HttpListener can take the same port number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/mover/");
        server.Start();

        // Filled on the serving thread and read only after serving.Wait, so the assertions see
        // every recorded request.
        var requests = new List<(string Method, string ContentType, JsonElement Body)>();
        // GetContext blocks until a request arrives, so the loop runs on its own long-running
        // thread and serves exactly one request per scripted reply.
        var serving = Task.Factory.StartNew(() =>
        {
            // Replies in request order: two ok replies, one error reply, and an empty body that is
            // sent with status 500.
            string[] replies = ["""{"status":"ok","message":"","id":"1"}""", """{"status":"ok","message":"","id":"2"}""",
                """{"status":"error","message":"belt jammed","id":"3"}""", ""];
            foreach (var reply in replies)
            {
                var context = server.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // The body is parsed as JSON so the final check compares each element's raw
                    // text.
                    requests.Add((context.Request.HttpMethod, context.Request.ContentType!, JsonDocument.Parse(reader.ReadToEnd()).RootElement));
                }
                context.Response.StatusCode = reply == "" ? 500 : 200;
                // Disposing the writer closes the response stream, which completes the response
                // before the next GetContext.
                using var writer = new StreamWriter(context.Response.OutputStream);
                writer.Write(reply);
            }
        }, TaskCreationOptions.LongRunning);

        // Reached through GenericSampleMover, as the runtime configures it.
        using var mover = new GenericSampleMover();
        mover.Initialize(Args(("MotorInterfaceType", "http"), ("Host", $"http://127.0.0.1:{port}/mover/")));
        // A Position move is answered by the first ok reply and leaves the mover not running.
        mover.Move(12.5f, MotorDriveMode.Position, MotorDirection.Forward, 3, Time.TenSeconds);
        Assert.False(mover.IsRunning);
        // A Scan move is posted as start and leaves the mover running.
        mover.Move(0, MotorDriveMode.Scan, MotorDirection.Forward, 2, Time.TenSeconds);
        Assert.True(mover.IsRunning);
        // The error status in the reply makes Stop return false instead of throwing.
        Assert.False(mover.Stop());
        // The 500 reply surfaces as HttpRequestException; homing is still posted as a move
        // command, as the fourth expected body shows.
        Assert.Throws<HttpRequestException>(() => mover.Move(1, MotorDriveMode.Homing, MotorDirection.Reverse, 1, Time.TenSeconds));
        // Waits for the server loop to finish before the recorded requests are read.
        serving.Wait(TimeSpan.FromSeconds(10));

        Assert.All(requests, r => Assert.Equal(("POST", "application/json; charset=utf-8"), (r.Method, r.ContentType)));
        // Expected bodies in order: move carries speed and destinationPosition, start carries only
        // speed, stop carries no fields.
        Assert.Equal(["""{"command":"move","speed":3,"destinationPosition":12.5}""", """{"command":"start","speed":2}""",
            """{"command":"stop"}""", """{"command":"move","speed":1,"destinationPosition":1}"""],
            requests.Select(r => r.Body.GetRawText()));
    }

    [Fact]
    public void DriversWithoutTheirDevicesFailWithTheirOwnNotFoundErrors()
    {
        // Cameras are created as CameraLoader creates them, from the registered type and the runtime.
        Camera CreateCamera(Type type) => (Camera)Activator.CreateInstance(type, (IRuntime?)null)!;

        // With empty arguments the camera enumeration finds no devices.
        Assert.Empty(IDSCamera.GetAvailableDevices(new CommandArgs()));
        using (var ids = CreateCamera(typeof(IDSCamera)))
        {
            // The serial number is taken from the CameraType value and reappears in the not-found
            // message.
            var error = Assert.Throws<CodedException>(() => ids.Initialize(Args(("CameraType", "GigE S/N: 4103"))));
            Assert.Equal(CodedMessage.IDSError.Code, error.CodedMessage.Code);
            Assert.Contains("No device with Serial Number: 4103", error.Message);
        }

        using (var innoSpec = CreateCamera(typeof(InnoSpecCamera)))
        {
            var error = Assert.Throws<CodedException>(() => innoSpec.Initialize(new CommandArgs()));
            Assert.Contains("No INNO-SPEC RedEye (Legacy) camera found", error.Message);
        }

        using (var dorvolor = CreateCamera(typeof(DorvolorCamera)))
        {
            // This driver fails earlier, when its native library cannot be loaded, and throws a
            // plain Exception.
            var error = Assert.Throws<Exception>(() => dorvolor.Initialize(Args(("CameraType", "Lumo"))));
            Assert.StartsWith("Failed to initialize SpecSensor library.\n\nReason given was:\nUnable to load shared library 'SpecSensor.dll'",
                error.Message);
        }

        var lucid = new LucidControlSampleMover();
        // Opening the named port fails and is reported as ArgumentException naming the port and
        // model.
        var lucidError = Assert.Throws<ArgumentException>(() => lucid.Initialize(Args(("comPort", "COM7"), ("isDigital", "false"),
            ("channelStartStop", "1"), ("startValue", "5"), ("stopValue", "0"))));
        Assert.Equal("Failed to open connection to device: PORT=COM7 MODEL=AO4", lucidError.Message);

        // The PD4-I motors: the table probes its serial ports itself; the Ixvania motors learn of the
        // missing motor from the first command whose result they check.
        var table = new StepperTableNtMotor();
        // The table fails inside Initialize because it cannot open the port.
        Assert.Equal("SMCI error: Impossible to open serial port.",
            Assert.Throws<Exception>(() => table.Initialize(Args(("SerialPort", "57")))).Message);
        var whiteReference = new IxvaniaInspectorWhiteRefMotor();
        Assert.Equal("SMCI error: Setting StepMode.",
            Assert.Throws<Exception>(() => whiteReference.Initialize(Args(("SerialPort", "3")))).Message);
        var height = new IxvaniaInspectorHeightMotor();
        // This motor initialises without error; the failure only appears at the first Move, which
        // leaves IsRunning false.
        height.Initialize(Args(("SerialPort", "4")));
        Assert.Equal("SMCI: Set position returned false\nMotor driver error: SetPositionType: no motor answers on COM4 at address 1",
            Assert.Throws<Exception>(() => height.Move(2, MotorDriveMode.Position, MotorDirection.Right, 1, Time.TenSeconds)).Message);
        Assert.False(height.IsRunning);

        var belt = new CDA3000();
        // The serial port number 57 becomes the port name COM57 in the exception message.
        Assert.Equal("Access to the port 'COM57' is denied.",
            Assert.Throws<UnauthorizedAccessException>(() => belt.Initialize(Args(("SerialPort", "57")))).Message);
    }

    [Fact]
    public void BadPixelMapInterpolatesFromTheNearestGoodBandsOfTheColumn()
    {
        // 4 bands of 2 pixels; bands 1 and 2 of pixel 0 and the edge bands 0 and 3 of pixel 1 are bad.
        var map = new ShortFrame(new BandCount(4), new LineWidth(2), new BandCount(4).IndexBands);
        // A nonzero map entry marks the sample at [band, pixel] as bad.
        map[1, 0] = map[2, 0] = map[0, 1] = map[3, 1] = 1;
        // Band-major: index = band * 2 + pixel, so pixel 0 reads 10, 999, 999, 40 down its bands
        // and pixel 1 reads 0, 21, 22, 999.
        ushort[] samples = [10, 0, 999, 21, 999, 22, 40, 999];
        var buffer = new DataBuffer(samples.SelectMany(BitConverter.GetBytes).ToArray());

        new BadPixelMap(map).Apply(ref buffer);

        var corrected = Enumerable.Range(0, 8).Select(i => BitConverter.ToUInt16(buffer.Data, 2 * i));
        // Pixel 0's bad bands lie on the line from 10 to 40, giving 20 and 30; pixel 1's bad edge
        // bands copy their nearest good neighbours, 21 and 22.
        Assert.Equal(new ushort[] { 10, 21, 20, 21, 30, 22, 40, 22 }, corrected);
    }
}
