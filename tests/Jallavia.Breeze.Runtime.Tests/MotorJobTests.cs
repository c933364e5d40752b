using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Breeze.Runtime.Tests.CommandTests;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// The motor jobs as the command server runs them, on a runtime over a copy of the example workspace
/// (without a licence, so Move and Scan are refused and their motor work is driven below that gate).
/// </summary>
[Collection("CameraIndexSampleMover.Motor")]
public class MotorJobTests : IDisposable
{
    private readonly int _eventPort = RuntimeServerTests.FreePort();
    private readonly string _workspace;
    private readonly Runtime _runtime;

    public MotorJobTests()
    {
        _workspace = RuntimeServerTests.CopyExampleWorkspace(RuntimeServerTests.FreePort(), _eventPort, RuntimeServerTests.FreePort());
        _runtime = RuntimeOver(_workspace);
    }

    public void Dispose()
    {
        _runtime.Dispose();
        Directory.Delete(_workspace, true);
    }

    private CommandResult Run(string command, string arguments = "") => CommandTests.Run(_runtime, command, arguments);

    private string Property(string id, string property) =>
        Run("GetMotorProperty", $",\"MotorId\":\"{id}\",\"Property\":\"{property}\"").Message;

    [Fact]
    public void SelectedSampleMoverIsLoadedFromThePropertiesAndItsMotorsReadSetAndRefused()
    {
        Assert.Equal(string.Join(";", SerialPort.GetPortNames()), Run("GetComPorts").Message);
        Assert.Equal("No sample mover selected", Run("InitializeMotor").Message);

        // A motor the loader does not know is skipped; the others are loaded with their arguments.
        var properties = Path.Combine(_workspace, "BreezeProperties.xml");
        File.WriteAllText(properties, File.ReadAllText(properties).Replace("</root>",
            "<sampleMover selected=\"Bench\"><Bench><TestSampleMoverTray><MaxLength>50</MaxLength><MaxSpeedMm>200</MaxSpeedMm>" +
            "<Type>rotation</Type></TestSampleMoverTray><Nope/><TestSampleMoverConveyor><MaxSpeedMm>300</MaxSpeedMm>" +
            "</TestSampleMoverConveyor></Bench></sampleMover></root>"));
        File.SetLastWriteTime(properties, DateTime.Now.AddMinutes(1));
        var loaded = JsonDocument.Parse(Run("InitializeMotor").Message).RootElement;
        Assert.Equal("Bench", loaded.GetProperty("sampleMover").GetString());
        var motors = loaded.GetProperty("motors").EnumerateObject().ToDictionary(m => m.Value.GetString()!, m => m.Name);
        Assert.Equal(["TestSampleMoverConveyor", "TestSampleMoverTray"], motors.Keys.Order());
        var tray = motors["TestSampleMoverTray"];

        // Loading again reuses the motors by name and the mover lists each once.
        Assert.Equal(loaded.ToString(), Run("InitializeMotor").Message);
        Assert.Equal(2, _runtime.Workspace.SampleMoverSettings.Settings.SelectedMover!.Motors.Count);
        Assert.Equal(tray, Run("InitializeMotor", ",\"DeviceName\":\"TestSampleMoverTray\"").Message);

        Assert.Equal(("50", "200", "rotation", "True"), (Property(tray, "MaxLength"), Property(tray, "MaxSpeedMm"),
            Property(tray, "Type"), Property(tray, "SupportVerticalMovement")));
        Assert.Equal(("300", "translation"), (Property(motors["TestSampleMoverConveyor"], "MaxSpeedMm"),
            Property(motors["TestSampleMoverConveyor"], "Type")));
        AssertRefused(Run("GetMotorProperty", $",\"MotorId\":\"{tray}\",\"Property\":\"Nope\""), "UnknownError",
            "Property 'Nope' not found on motor of type 'TestSampleMoverTray'.");

        // Only the core scanner's external shutter can be set; on other motors it is ignored.
        Assert.True(Run("SetMotorProperty", $",\"MotorId\":\"{tray}\",\"Property\":\"ToggleExternalShutter\",\"Value\":\"true\"").Success);

        // The licensed commands refuse on the licence; an unknown motor id is refused before it.
        var move = $",\"Destination\":10,\"Speed\":10,\"Direction\":\"Forward\",\"DriveMode\":\"Absolute\",\"Timeout\":1";
        var scan = ",\"StartLocation\":0,\"Length\":10,\"Speed\":10,\"MovementSpeed\":10,\"MaxSpeed\":10,\"Mode\":\"Event\"";
        AssertRefused(Run("Move", $",\"MotorId\":\"{tray}\"" + move), "InvalidLicense", "");
        AssertRefused(Run("Scan", $",\"MotorId\":\"{tray}\"" + scan), "InvalidLicense", "");
        const string unknown = "00000000-0000-0000-0000-000000000000";
        foreach (var (command, arguments) in new[] { ("Move", move), ("Scan", scan), ("SetMotorProperty", ",\"Property\":\"Type\"") })
            AssertRefused(Run(command, $",\"MotorId\":\"{unknown}\"" + arguments), "GeneralError",
                $"Could not find motor with the specified guid: {unknown}");
        Assert.Equal(0f, _runtime.GetInitializedMotor(tray)!.Position);
    }

    [Fact]
    public void MovesInEachDriveModeEndAtTheirTimeoutAndTheConveyorRunsUntilStopped()
    {
        var trayId = Run("InitializeMotor", ",\"DeviceName\":\"TestSampleMoverTray\"").Message;
        var conveyorId = Run("InitializeMotor", ",\"DeviceName\":\"TestSampleMoverConveyor\"").Message;

        // The Move command is licensed, so its arguments are applied to the motor's own Move as the
        // command applies them: DriveMode and Direction by name, Timeout in seconds.
        void Move(string id, float destination, string driveMode, float speed, int timeout) =>
            _runtime.GetInitializedMotor(id)!.Move(destination, Enum.Parse<MotorDriveMode>(driveMode),
                Enum.Parse<MotorDirection>("Forward"), speed, new Time.Seconds(timeout));

        // 1000 units at 100 per second would take 10 s; the one-second timeout ends the move at 100.
        Move(trayId, 1000, "ToLocation", 100, 1);
        Assert.Equal(100f, float.Parse(Property(trayId, "Position")), 0.5f);
        Assert.Equal("False", Property(trayId, "IsRunning"));

        // The conveyor runs every distance mode as a distance from where it is: 20 units at 100 per second.
        Move(conveyorId, 20, "Relative", 100, 30);
        var afterRelative = float.Parse(Property(conveyorId, "Position"));
        Assert.InRange(afterRelative, 15f, 25f);
        Move(conveyorId, 20, "Absolute", 100, 30);
        var afterAbsolute = float.Parse(Property(conveyorId, "Position"));
        Assert.InRange(afterAbsolute - afterRelative, 15f, 25f);

        // Continuous returns with the belt running; a second move is refused until Stop.
        Move(conveyorId, 0, "Continuous", 100, 30);
        Assert.Equal("True", Property(conveyorId, "IsRunning"));
        var second = Assert.Throws<Exception>(() => Move(conveyorId, 10, "Relative", 100, 30));
        Assert.Equal("Conveyor already running", second.Message);
        Thread.Sleep(200);
        Assert.True(Run("Stop", $",\"MotorId\":\"{conveyorId}\"").Success);
        Assert.Equal("False", Property(conveyorId, "IsRunning"));
        var stoppedAt = float.Parse(Property(conveyorId, "Position"));
        Thread.Sleep(100);
        Assert.Equal(stoppedAt, float.Parse(Property(conveyorId, "Position")));
        Assert.True(stoppedAt - afterAbsolute > 10f);
    }

    [Fact]
    public void EventScanPublishesTheScanStartAndTheMotorStatesOnTheEventPort()
    {
        _runtime.Start();
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, _eventPort);
        client.GetStream().ReadTimeout = 20000;
        using var events = new StreamReader(client.GetStream());
        Thread.Sleep(300);
        Run("SendEvent", ",\"Name\":\"Marker\",\"Message\":\"m\"");
        string? line;
        while ((line = events.ReadLine()) != null && !line.Contains("\"Marker\"")) { }

        var id = Run("InitializeMotor", ",\"DeviceName\":\"TestSampleMoverTray\"").Message;
        var motor = _runtime.GetInitializedMotor(id)!;
        var progress = new EventBreezeProgress(_runtime);
        // The Scan command is licensed, so its Event mode is joined below the gate as the command
        // joins it. The client answers OnScanStarted with StartCapture (licensed too), which sets
        // CaptureStartedEvent; here the event reader sets it when OnScanStarted arrives.
        var received = new List<string>();
        var reader = Task.Run(() =>
        {
            while ((line = events.ReadLine()) != null && !line.Contains("Returning"))
            {
                received.Add(line);
                if (line.Contains("OnScanStarted")) _runtime.CaptureStartedEvent.Set();
            }
            received.Add(line!);
        });
        motor.State = MotorDriver.ScanState.LoadImageSetting;
        var length = new LengthMillimeter(10);
        var speed = new Speed(400).LimitByMaxSpeed(100);
        var timeOut = Time.Max(motor.DefaultScanTimeOut, length.TimeToTravel(speed).Multiplied(5));
        var dto = new MotorDriver.ScanDto("Event", 5, length.WithScanMarginal(motor.ScanMargin).Value, length.Value,
            speed.Value, 1000, 100,
            () =>
            {
                _runtime.CaptureStartedEvent.Reset();
                _runtime.SendEvent("OnScanStarted", "InitializationEvent", 6001, true);
                Assert.True(_runtime.CaptureStartedEvent.Wait(Time.TenSeconds.TimeSpan, progress.Token));
                Assert.Equal(5f, motor.Position, 0.01f);
                motor.State = MotorDriver.ScanState.Scanning;
            },
            () => motor.State = MotorDriver.ScanState.Returning,
            timeOut, [0], _runtime, _ => null, progress, [-1], false);

        Assert.Equal("", motor.Scan(dto));
        Assert.Equal(16f, motor.Position, 0.01f);
        Assert.True(reader.Wait(10000));
        var order = new[] { "LoadImageSetting", "OnScanStarted", "Scanning", "Returning" }
            .Select(text => received.FindIndex(l => l.Contains(text))).ToList();
        Assert.Equal(order.Order(), order);
        Assert.DoesNotContain(-1, order);
        Assert.Contains("Test Sample Mover Tray", received[order[2]]);
    }

    [Fact]
    public void CameraIndexSampleMoverIsLoadedAsTheMotorItsCameraShares()
    {
        // Initializing a camera is licensed; below the gate it is loaded as Runtime loads it. The
        // motor is static and shared with other tests' cameras, so it is not moved here.
        _runtime.CameraLoader.InitializeCamera(new CommandArgs(new Dictionary<string, string> { ["DeviceName"] = "CameraIndexSampleMover" }));
        var id = Run("InitializeMotor", ",\"DeviceName\":\"CameraIndexSampleMover\"").Message;
        Assert.Same(CameraIndexSampleMover.Motor, _runtime.GetInitializedMotor(id));
        Assert.True(Run("DisconnectMotor", $",\"MotorId\":\"{id}\"").Success);
    }
}
