/*
 * Checks a test tray's scan against a runtime stub that records requested camera ids, and that the
 * tray publishes state changes only after StartEventPublication.
 */
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tests;

public class MotorDriverTests
{
    /// <summary>
    /// Records each camera id it is asked for and returns no camera.
    /// </summary>
    private class CameraRuntime : IRuntime
    {
        public readonly List<int?> Requested = [];
        public void SendEvent(string message, string eventName = "InitializationEvent", int eventCode = 6001, bool shouldLog = true) { }
        public ICamera GetCamera(int? id = null) { Requested.Add(id); return null!; }
    }

    [Fact]
    public void ScanMovesOverTheLengthWithMarginAndPublishesStateChangesOnceStarted()
    {
        var tray = new TestSampleMoverTray();
        var events = new List<(string Name, string Message)>();
        tray.EventBus = (name, message) => events.Add((name, message));
        // Set before StartEventPublication, so this state is not among the published events.
        tray.State = MotorDriver.ScanState.LoadImageSetting;
        tray.StartEventPublication();

        var runtime = new CameraRuntime();
        // The two callbacks set Scanning and then Returning, which produce the only two events.
        var dto = new MotorDriver.ScanDto("", 5, 10, 8, 1000, 1000, 1000,
            () => tray.State = MotorDriver.ScanState.Scanning,
            () => tray.State = MotorDriver.ScanState.Returning,
            Time.TenSeconds, [0, 3], runtime, _ => null, null!, [100], false);

        Assert.Equal("", tray.Scan(dto));
        // The tray ends at 15: the start 5 plus the 10 passed as the third argument.
        Assert.Equal(15f, tray.Position);
        Assert.Equal([("Test Sample Mover Tray", "Scanning"), ("Test Sample Mover Tray", "Returning")], events);

        var (_, start, length, _, _, _, _, _, _, _, camera, _, _, cameraCount) = dto;
        // Calling the deconstructed camera function asks the runtime for camera 3.
        camera(3);
        Assert.Equal((5f, 8f, 2), (start, length, cameraCount));
        Assert.Equal([3], runtime.Requested);
    }
}
