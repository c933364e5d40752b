/*
 * Simulates a conveyor whose position is advanced by a background task while the base class
 * reports it running. RunBelt starts the task, StopBelt waits for it, and Position reads the
 * running total.
 */
using System;
using System.Threading.Tasks;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.TestSampleMover;

public class TestSampleMoverConveyor : BaseConveyor
{
    float _maxSpeedMm = 500;
    float _position;
    Task? _belt;

    public override string GetName()
    {
        return "Test Sample Mover Conveyor";
    }

    public override void Initialize(CommandArgs arguments)
    {
        _maxSpeedMm = arguments.GetValueFloat("MaxSpeedMm", _maxSpeedMm);
    }

    public override float MaxSpeedMm => _maxSpeedMm;

    public override float Position => _position;

    // Waits for the belt task to end, so a following move does not run two belts.
    protected override void StopBelt() => _belt?.Wait();

    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        dictionary.Add("Position", Position.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public override void Dispose()
    {
    }

    protected override void RunBelt(double speed)
    {
        var direction = MotorDirection.Forward; // Only simulate forwards direction for now
        _belt = Task.Run(() =>
        {
            var rateKeeper = new RateKeeper(100, true, true);
            // Each step adds speed divided by 100, e.g. speed 50 adds 0.5; the direction is fixed
            // forward, so the sign is always positive.
            float delta = ((float)speed / 100) * (direction.Equals(MotorDirection.Forward) ? 1 : -1);
            // The loop runs until the base class clears IsRunning, pacing each step through its
            // own rate keeper.
            while (IsRunning)
            {
                _position += delta;
                rateKeeper.WaitIfNeeded();
            }
        });
    }
}
