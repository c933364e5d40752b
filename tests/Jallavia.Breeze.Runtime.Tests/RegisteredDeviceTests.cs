using System.Diagnostics;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tests;

public class RegisteredDeviceTests
{
    [Fact]
    public void TrayMovesRelativeAbsoluteAndHomeAndStopsWhereItIs()
    {
        var tray = new TestSampleMoverTray();
        tray.Initialize(new CommandArgs());

        tray.Move(10, MotorDriveMode.Absolute, MotorDirection.Forward, 1000, Time.TenSeconds);
        Assert.Equal(10f, tray.Position, 0.01f);
        tray.Move(5, MotorDriveMode.Relative, MotorDirection.Forward, 1000, Time.TenSeconds);
        Assert.Equal(15f, tray.Position, 0.01f);
        tray.Move(40, Enum.Parse<MotorDriveMode>("Homing"), MotorDirection.Forward, 1000, Time.TenSeconds);
        Assert.Equal(0f, tray.Position);

        // 100 units at 20 per second take five seconds; Stop ends the move where the tray is.
        var move = Task.Run(() => tray.Move(100, MotorDriveMode.Absolute, MotorDirection.Forward, 20, Time.TenSeconds));
        Assert.True(SpinWait.SpinUntil(() => tray.IsRunning, 5000));
        Thread.Sleep(200);
        Assert.True(tray.Stop());
        Assert.True(move.Wait(5000));
        var stoppedAt = tray.Position;
        Assert.InRange(stoppedAt, 1f, 90f);
        Assert.False(tray.IsRunning);
        Thread.Sleep(50);
        Assert.Equal(stoppedAt, tray.Position);
    }

    [Fact]
    public void RateKeeperCatchesUpOnlyWhenTargetingTheAverage()
    {
        static TimeSpan WaitAfterLateCall(RateKeeper rateKeeper)
        {
            rateKeeper.WaitIfNeeded();
            Thread.Sleep(250);
            rateKeeper.WaitIfNeeded();
            var watch = Stopwatch.StartNew();
            rateKeeper.WaitIfNeeded();
            return watch.Elapsed;
        }

        // At 10 per second a call 250 ms late leaves the running schedule behind, so the next call
        // returns at once; without catch-up the schedule restarts and the next call waits a period.
        Assert.True(WaitAfterLateCall(new RateKeeper(10, true, true)) < TimeSpan.FromMilliseconds(40));
        Assert.True(WaitAfterLateCall(new RateKeeper(10, false, true)) > TimeSpan.FromMilliseconds(70));
    }
}
