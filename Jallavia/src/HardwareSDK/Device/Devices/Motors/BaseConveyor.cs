/*
 * Motor driver for a belt whose moves are timed rather than measured. A move starts the belt and,
 * for a set distance, waits distance / speed seconds before stopping it. Scan either starts the
 * belt and leaves it running, or makes an optional approach move followed by the scan move.
 * Subclasses supply RunBelt and StopBelt.
 */
using System;

namespace Jallavia.HardwareSDK.Device.Devices.Motors
{
    public abstract class BaseConveyor : MotorDriver
    {
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        protected abstract void RunBelt(double velocity);
        protected abstract void StopBelt();
        
        protected virtual double Acceleration => 0.0;

        protected virtual int StopDelayForSpeed(float speed)
        {
            return 0;
        }
        
        public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Util.Time timeout)
        {
            // IsRunning rejects a second move while one is active; Stop clears it.
            if (IsRunning)
            {
                throw new Exception("Conveyor already running");
            }

            IsRunning = true;
            try
            {
                
                RunBelt(speed);
                if (driveMode != MotorDriveMode.Continuous)
                {
                    // The sign of location is ignored. For example, a distance of 200 at speed 50
                    // waits 4000 ms.
                    var sleepTime = (int)(1000f * Math.Abs(location) / speed);
                    if (sleepTime > 0)
                    {
                        Util.ThreadUtil.Sleep(sleepTime);
                    }
                    Stop();
                }
            }
            catch
            {
                // The belt is stopped before the exception is rethrown, so a failed move does not
                // leave it running.
                Stop();
                throw;
            }
        }

        public override void Scan(string mode, float startLocation, float length, float speed, float movementSpeed, float maxSpeed,
            Action onScanStarted, Action onScanFinished, Util.Time timeout)
        {
            // Both spellings select continuous mode. The belt is left running and onScanFinished
            // fires right after it starts, so the belt keeps going until Stop is called.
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
        public override bool Stop()
        {
            // base.Stop clears IsRunning and DemoRunning before the belt is stopped.
            base.Stop();
            
            StopBelt();
            return true;
        }
    }
}
