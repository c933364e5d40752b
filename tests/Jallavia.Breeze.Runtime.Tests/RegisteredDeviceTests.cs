using System.Diagnostics;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Hardware.Basler;
using Jallavia.Hardware.Cubert;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.InnoSpec;
using Jallavia.Hardware.Qtechnology;
using Jallavia.Hardware.Resonon;
using Jallavia.Hardware.Sony;
using Jallavia.Hardware.Teledyne;
using Jallavia.Hardware.Unispectral;
using Jallavia.Hardware.ZalneTia.ZalneTiaMotorDriverBase;

namespace Jallavia.Breeze.Runtime.Tests;

public class RegisteredDeviceTests
{
    [Fact]
    public void StandInCamerasListNoDeviceAndRefuseToInitialize()
    {
        (Type Type, string Name)[] standIns =
        [
            (typeof(BaslerCamera), "Basler Pylon SDK"), (typeof(CubertCamera), "Cubert Camera"),
            (typeof(UnispectralCamera), "Unispectral Camera"), (typeof(InnoSpecPhotonFocusCamera), "INNO-SPEC RedEye"),
            (typeof(ResononAlliedVisionCamera), "Resonon Allied-based"), (typeof(ResononBaslerCamera), "Resonon Basler-based"),
            (typeof(TeledyneCamera), "Teledyne Camera"), (typeof(SonyCamera), "Sony Camera"),
            (typeof(QtechnologyCamera), "Qtechnology Camera")
        ];
        foreach (var (type, name) in standIns)
        {
            // Listed and created the way GetCameraTypes, GetCameraModes and CameraLoader reach a
            // registered type: the static methods must be declared on the type itself.
            var devices = (CameraTypeItem[])type.GetMethod("GetAvailableDevices")!.Invoke(null, [new CommandArgs()])!;
            Assert.Empty(devices);
            Assert.Null(type.GetMethod("GetModes"));

            using var camera = (Camera)Activator.CreateInstance(type, (IRuntime?)null)!;
            var error = Assert.Throws<CodedException>(() => camera.Initialize(new CommandArgs()));
            Assert.Equal(CodedMessage.CameraErrorCode.Code, error.CodedMessage.Code);
            Assert.Equal($"{name} is not present on this machine", error.CodedMessage.Message);
        }
    }

    [Fact]
    public void StandInMotorRefusesToInitialize()
    {
        var motor = (MotorDriver)Activator.CreateInstance(typeof(ZalneTiaCameraLiftModbusMotor))!;
        var error = Assert.Throws<CodedException>(() => motor.Initialize(new CommandArgs()));
        Assert.Equal("ZalneTiaCameraLiftModbusMotor is not present on this machine", error.CodedMessage.Message);
    }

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
