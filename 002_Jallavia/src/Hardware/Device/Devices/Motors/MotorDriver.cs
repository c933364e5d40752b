using System;
using NLog;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Device.Devices.Motors
{
    public abstract class MotorDriver : IDevice, IDisposable
    {
        public enum ScanState
        {
            Idle,
            Scanning,
            Finished,
            LoadImageSetting,
            Returning
        }

        protected MotorDriver()
        {
        }

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public abstract void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout);
        
        public virtual bool IsRunning { get; set; } = false;

        public virtual string SerialPortName { get; set; }

        public virtual float Position => 0;

        public virtual string GetName()
        {
            return GetType().Name;
        }


        public virtual bool SupportVerticalMovement => false;
        
        public virtual bool IsSpeedReached => true;

        public virtual float MinLength => 0;

        public virtual float MaxLength => 0;

        public virtual float MaxSpeedMm => 1000;


        public virtual string Type => "translation";

        /// <summary>
        /// Any value other than "Forward", including a missing one, falls back to Forward only when
        /// absent; other strings give Reverse.
        /// </summary>
        protected static MotorDirection ParseDirection(CommandArgs arguments)
        {
            return arguments.GetValue("Direction", "Forward").Equals("Forward") ? MotorDirection.Forward : MotorDirection.Reverse;
        }

        public virtual bool Stop(bool stopDemo = true)
        {
            IsRunning = false;
            if (stopDemo)
            {
                DemoRunning = false;
            }

            return true;
        }

        public virtual void AddSpecificProperties(MetaDictionary dictionary)
        {
        }

        public MotorDirection Direction { get; set; } = MotorDirection.Forward;

        public virtual bool CheckPositionError(float movementSpeed, Time timeout)
        {
            return false;
        }

        /// <summary>
        /// Starts far enough before startLocation to reach scan speed, clamped to MinLength, and
        /// ends past the scanned length by the deceleration distance.
        /// </summary>
        public virtual void Scan(string mode, float startLocation, float length, float speed, float movementSpeed, float maxSpeed, Action onScanStarted, Action onScanFinished, Time timeout)
        {
            (float targetScanningDistance, float decDistance) = CalcDistance(speed);

            CheckPositionError(movementSpeed, timeout);

            var accScanPosition = Math.Max(MinLength, startLocation - targetScanningDistance);

            Move(accScanPosition, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);

            onScanStarted();

            Move(startLocation + length + decDistance, MotorDriveMode.Absolute, Direction, speed, timeout);
            onScanFinished();
        }

        public bool DemoRunning { get; set; }
        
        public int DemoLoops { get; private set; }

        public virtual void Demo(float startLocation, float length, float speed, float movementSpeed, float maxSpeed,
            Action onScanStarted, Action onScanDemo, Action onScanFinished, Time timeout)
        {
            CheckPositionError(movementSpeed, timeout);

            Move(startLocation, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);

            onScanStarted();

            var isTargetLocations = true;
            DemoRunning = true;
            DemoLoops = 0;
            // Moves back and forth between startLocation and startLocation + length until
            // DemoRunning is cleared; a position error resets the next target to the far end.
            while (DemoRunning)
            {
                if (CheckPositionError(movementSpeed, timeout))
                {
                    isTargetLocations = true;
                }

                Move(startLocation + (isTargetLocations ? length : 0), MotorDriveMode.Absolute, Direction,
                    speed, timeout);

                // Stop here keeps DemoRunning set so the loop continues; onScanDemo fires only
                // after returning to the start.
                if (DemoRunning)
                {
                    isTargetLocations = !isTargetLocations;
                    Stop(stopDemo: false);
                    if (isTargetLocations)
                    {
                        onScanDemo();
                    }
                }

                DemoLoops++;
            }

            onScanFinished();
        }

        public virtual float ScanMargin => 0.1f;

        /// <summary>
        /// The base driver needs no acceleration or deceleration room, so scans start and end
        /// exactly at the requested positions.
        /// </summary>
        public virtual (float accDistance, float decDistance) CalcDistance(float scanningSpeed)
        {
            return (0, 0);
        }

        public abstract void Initialize(CommandArgs arguments);

        public abstract void Dispose();

        public ScanState State { get; set; }

        public static bool IsVertical(MotorDirection direction)
        {
            return direction.Equals(MotorDirection.Up) || direction.Equals(MotorDirection.Down);
        }
    }
}
