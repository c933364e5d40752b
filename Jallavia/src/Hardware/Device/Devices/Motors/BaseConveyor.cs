/*
 * Drives a belt conveyor through the subclass RunBelt and StopBelt hooks, turning a move into
 * running the belt for a computed time. Scan runs either continuously or as an optional relative
 * approach followed by a relative run over the scan length, with the start and finish callbacks
 * around it.
 */
using System;
using NLog;
using Jallavia.Hardware.Device.Util;
using Time = Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Device.Devices.Motors
{
    public abstract class BaseConveyor : MotorDriver
    {
        protected static readonly new Logger Logger = LogManager.GetCurrentClassLogger();

        protected abstract void RunBelt(double velocity);

        protected abstract void StopBelt();

        protected virtual double Acceleration => 0;

        protected virtual int StopDelayForSpeed(float speed) => 0;

        public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed,
            Time timeout)
        {
            // IsRunning is cleared only by Stop, so a second move is refused until the first has
            // stopped.
            if (IsRunning)
            {
                throw new Exception("Conveyor already running");
            }

            IsRunning = true;
            try
            {
                RunBelt(speed);

                // In Continuous mode the belt keeps running and IsRunning stays true after return
                // until Stop is called.
                if (driveMode != MotorDriveMode.Continuous)
                {
                    // Distance over speed in milliseconds; for example, 150 at 50 per second gives
                    // 3000 ms.
                    var time = (int)(1000 * Math.Abs(location) / speed);

                    if (time > 0)
                    {
                        ThreadUtil.Sleep(time);
                    }

                    Stop();
                }
            }
            catch
            {
                // A failure, including one in RunBelt, halts the belt and clears IsRunning before
                // rethrowing.
                Stop();
                throw;
            }
        }

        public override void Scan(string mode, float startLocation, float length, float speed, float movementSpeed,
            float maxSpeed, Action onScanStarted, Action onScanFinished, Time timeout)
        {
            // Both spellings are accepted; in continuous mode onScanFinished runs as soon as Move
            // returns, while the belt is still running.
            if (mode.Equals("Continous") || mode.Equals("Continuous"))
            {
                onScanStarted();
                Move(0, MotorDriveMode.Continuous, Direction, speed, timeout);
            }
            else
            {
                if (startLocation != 0)
                {
                    Move(startLocation, MotorDriveMode.Relative, Direction, movementSpeed, timeout);
                }
                onScanStarted();
                Move(length, MotorDriveMode.Relative, Direction, speed, timeout);
            }

            onScanFinished();
        }

        public override bool Stop(bool stopDemo = true)
        {
            base.Stop(stopDemo);
            StopBelt();
            return true;
        }
    }
}
