/*
 * Simulates a tray motor without hardware, computing moves from elapsed time rather than driving
 * anything. Move turns the drive mode into an absolute target for the inner IndexMotor. Its MoveTo
 * stores a motion plan and blocks the caller until the plan completes, the timeout deadline passes
 * or Stop cancels it. Position and IsRunning are derived from the plan and the Stopwatch clock on
 * each read, under one lock, so another thread can poll progress while MoveTo waits.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.TestSampleMover;

public class TestSampleMoverTray : MotorDriver
{
    private readonly IndexMotor _motor = new();

    private float _maxSpeedMm = 500f;
    private float _maxLength;
    private string _type = "";

    public override string GetName()
    {
        return "Test Sample Mover Tray";
    }

    public override void Initialize(CommandArgs arguments)
    {
        _maxSpeedMm = arguments.GetValueFloat("MaxSpeedMm", _maxSpeedMm);
        _maxLength = arguments.GetValueFloat("MaxLength", 0);
        _type = arguments.GetValue("Type", "translation");
    }

    public override float MaxSpeedMm => _maxSpeedMm;
    public override string Type => _type;
    public override float Position => _motor.Position;
    public override bool IsRunning => _motor.IsRunning;
    public override bool SupportVerticalMovement => true;
    public override float MaxLength => _maxLength;

    public override void Move(float destination, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
    {
        // Travel direction comes from the sign of target minus current position inside IndexMotor.
        Move(_motor, destination, driveMode, speed, timeout);
    }

    private static void Move(IndexMotor motor, float location, MotorDriveMode driveMode, float speed, Time timeout)
    {
        // Relative adds to the current position, so at 30 a move of -10 targets 20; ToStart
        // targets 0; drive modes not listed leave the motor untouched.
        switch (driveMode)
        {
            case MotorDriveMode.Relative:
                motor.MoveTo(new Speed(speed), motor.Position + location, timeout);
                break;
            case MotorDriveMode.ToLocation:
                motor.MoveTo(new Speed(speed), location, timeout);
                break;
            case MotorDriveMode.ToStart:
                motor.MoveTo(new Speed(speed), 0, timeout);
                break;
        }
    }

    public override bool Stop(bool stopDemo = true)
    {
        base.Stop(stopDemo);
        // Freezes the simulated position at the point reached and wakes a blocked MoveTo.
        _motor.Stop();

        return true;
    }

    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        // Invariant culture keeps the decimal separator as a dot whatever the machine locale.
        dictionary.Add("Position", Position.ToString(CultureInfo.InvariantCulture));
    }

    public override void Dispose()
    {
    }

    /// <summary>
    /// Models one axis moving linearly at constant speed. While a plan exists the position is
    /// interpolated from its start time. Once the plan finishes or reaches its deadline, the
    /// position is copied into _finalizedPos and the plan is dropped.
    /// </summary>
    private class IndexMotor
    {
        /// <summary>
        /// Guards every field below; the _NoLock helpers assume the caller holds it.
        /// </summary>
        private readonly Lock _sync = new();

        private MotionPlan? _plan;
        private float _finalizedPos;
        /// <summary>
        /// Set by Stop so IsRunning reports false; cleared by the next MoveTo.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// Cancelled to wake a MoveTo caller blocked in Task.Delay.
        /// </summary>
        private CancellationTokenSource? _cts;
        private int _waitMs;

        public float Position
        {
            get
            {
                var now = Stopwatch.GetTimestamp();
                using (_sync.EnterScope())
                {
                    return SampleAndMaybeFinalize_NoLock(now);
                }
            }
        }

        public bool IsRunning
        {
            get
            {
                var now = Stopwatch.GetTimestamp();
                using (_sync.EnterScope())
                {
                    if (_plan == null || _stopped) return false;
                    // Running means the travel time hasn't elapsed and the timeout deadline hasn't
                    // passed.
                    return !IsComplete_NoLock(now, _plan.Value) && now < _plan.Value.DeadlineTicks;
                }
            }
        }

        public void MoveTo(Speed speed, float toPosition, Time timeout)
        {
            var now = Stopwatch.GetTimestamp();

            CancellationTokenSource cts;

            using (_sync.EnterScope())
            {
                _stopped = false;

                // Starts from the position interpolated at this instant, so a move issued during
                // another continues from where the tray is.
                var startPos = Sample_NoFinalize_NoLock(now);
                var delta = toPosition - startPos;
                var dir = Math.Sign(delta);

                // A zero-distance move or a non-positive speed jumps straight to the target and
                // returns without waiting.
                if (dir == 0 || speed.Value <= 0)
                {
                    _plan = null;
                    _finalizedPos = toPosition;
                    CancelAndDisposeCts_NoLock();
                    return;
                }

                // Example: from 0 to 100 at speed 50 takes 2 s, so durTicks is 2 ×
                // Stopwatch.Frequency; with a 1000 ms timeout the deadline lies 1 s ahead and the
                // plan ends at 50.
                var durSeconds = Math.Abs(delta) / speed.Value;
                var durTicks = (long)(durSeconds * Stopwatch.Frequency);

                var deadlineTicks = now + (long)(timeout.Ms / 1000.0 * Stopwatch.Frequency);

                _plan = new MotionPlan(
                    StartTicks: now,
                    From: startPos,
                    To: toPosition,
                    Dir: dir,
                    Speed: speed.Value,
                    DurationTicks: durTicks,
                    DeadlineTicks: deadlineTicks
                );


                // Cancels any earlier wait, so a thread still blocked on the previous move
                // returns.
                CancelAndDisposeCts_NoLock();
                _cts = new CancellationTokenSource();
                cts = _cts;

                var waitMs = (int)Math.Ceiling(durSeconds * 1000.0);
                // The sleep is clamped to the timeout; in the example above, 2000 ms becomes 1000
                // ms.
                waitMs = Math.Max(0, Math.Min(waitMs, (int)timeout.Ms));
                _waitMs = waitMs;
            }

            try
            {
                // A cancelled delay throws out of Wait; catching it lets Stop or a new move simply
                // end the sleep.
                Task.Delay(_waitMs, cts.Token).Wait();
            }
            catch
            {
            }

            // The millisecond timer can end the wait early; the move returns once it is done.
            SpinWait.SpinUntil(() => !IsRunning);
            // Reading Position finalizes the finished plan, so _finalizedPos holds the end point
            // and the plan is released.
            _ = Position;
        }

        public void Stop()
        {
            using (_sync.EnterScope())
            {
                _stopped = true;
                // Freezes the position reached right now; past the deadline, that is the deadline
                // position.
                _finalizedPos = Sample_NoFinalize_NoLock(Stopwatch.GetTimestamp());
                _plan = null;
                CancelAndDisposeCts_NoLock();
            }
        }

        private float Sample_NoFinalize_NoLock(long nowTicks)
        {
            // Same result as SampleAndMaybeFinalize_NoLock but leaves the plan in place, for
            // MoveTo and Stop, which replace it themselves.
            if (_plan is not { } p) return _finalizedPos;

            if (nowTicks >= p.DeadlineTicks) return Interpolate_NoLock(p, p.DeadlineTicks);

            if (IsComplete_NoLock(nowTicks, p)) return p.To;

            return Interpolate_NoLock(p, nowTicks);
        }

        private float SampleAndMaybeFinalize_NoLock(long nowTicks)
        {
            if (_plan is not { } p) return _finalizedPos;

            // Past the deadline, the position stays where the plan was at the deadline, short of
            // its target.
            if (nowTicks >= p.DeadlineTicks)
            {
                _finalizedPos = Interpolate_NoLock(p, p.DeadlineTicks);
                _plan = null;
                CancelAndDisposeCts_NoLock();
                return _finalizedPos;
            }

            if (IsComplete_NoLock(nowTicks, p))
            {
                _finalizedPos = p.To;
                _plan = null;
                CancelAndDisposeCts_NoLock();
                return _finalizedPos;
            }

            return Interpolate_NoLock(p, nowTicks);
        }

        private static bool IsComplete_NoLock(long nowTicks, MotionPlan p)
            => (nowTicks - p.StartTicks) >= p.DurationTicks;

        private static float Interpolate_NoLock(MotionPlan p, long t)
        {
            // Clamped at zero, so a time before the start returns From.
            var elapsedTicks = Math.Max(0, t - p.StartTicks);
            var elapsedSeconds = (double)elapsedTicks / Stopwatch.Frequency;

            var moved = p.Speed * elapsedSeconds;
            var pos = p.From + (p.Dir * (float)moved);

            // Clamps to the target so the position can't pass it; from 10 to 4 at speed 2, 1 s
            // gives 8, and 4 s would give 2 but returns 4.
            return p.Dir > 0 ? MathF.Min(pos, p.To) : MathF.Max(pos, p.To);
        }

        private void CancelAndDisposeCts_NoLock()
        {
            try
            {
                // An exception from Cancel is swallowed so the source is still disposed and
                // cleared.
                _cts?.Cancel();
            }
            catch
            {
            }

            _cts?.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Dir holds -1 or 1 from Math.Sign; DeadlineTicks bounds the move by the caller's timeout.
        /// </summary>
        private record struct MotionPlan(
            long StartTicks,
            float From,
            float To,
            float Dir,
            float Speed,
            long DurationTicks,
            long DeadlineTicks);
    }
}
