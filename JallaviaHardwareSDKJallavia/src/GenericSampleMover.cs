/*
 * Chooses a concrete motor driver from the "MotorInterfaceType" argument and forwards IsRunning
 * and each call to it. Every member needs Initialize first, because _motorDriver is null until
 * then.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Jallavia;

public class GenericSampleMover : MotorDriver
{

    private MotorDriver _motorDriver;

    public override bool IsRunning
    {
        get => _motorDriver.IsRunning;
        set => _motorDriver.IsRunning = value;
    }

    public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
    {
        _motorDriver.Move(location, driveMode, direction, speed, timeout);

    }

    public override void Scan(string mode, float startLocation, float length, float speed, float movementSpeed, float maxSpeed,
        Action onScanStarted, Action onScanFinished, Time timeout)
    {
        _motorDriver.Scan(mode, startLocation, length, speed, movementSpeed, maxSpeed, onScanStarted, onScanFinished, timeout);
    }

    public override bool Stop(bool stopDemo = true)
    {
        // The wrapper's own base Stop runs first, and the inner Stop is called with its default
        // stopDemo, not the value passed in.
        base.Stop();
        return _motorDriver.Stop();
    }

    public override void Initialize(CommandArgs arguments)
    {
        var type = arguments.GetValueOrThrowException("MotorInterfaceType");
        // "lucidControl" and "http" are the only accepted values, and anything else throws; the
        // chosen driver gets the same arguments.
        _motorDriver = type switch
        {
            "lucidControl" => new LucidControlSampleMover(),
            "http" => new GenericHttpSampleMover(),
            _ => throw new ArgumentException("No such Motor type: " + type)

        };
        _motorDriver.Initialize(arguments);
    }

    public override void Dispose()
    {
        _motorDriver.Dispose();
    }
}
