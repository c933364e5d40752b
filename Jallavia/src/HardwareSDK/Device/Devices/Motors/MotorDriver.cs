/*
 * Abstract base for motion devices. Subclasses provide Move, Initialize and Dispose, and the base
 * builds scans and a back-and-forth demo from Move calls. Stop clears the IsRunning and
 * DemoRunning flags, and Camera's start-position wait checks State.
 */
using System;
using System.Collections.Generic;
using Jallavia.HardwareSDK.Device.Util;

namespace Jallavia.HardwareSDK.Device.Devices.Motors
{
    public abstract class MotorDriver : IDevice, IDisposable
    {
        public enum ScanState
        {
            Idle,
            Scanning,
            Finished,
        }


        public bool DemoRunning { get; set; }

        public MotorDirection Direction { get; set; } = MotorDirection.Forward;
        
        public virtual bool IsSpeedReached => true;

        public virtual int MaxSpeedMm => 1000;

        public virtual string Type => "translation";

        public abstract void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Util.Time timeout);
        public abstract void Initialize(CommandArgs arguments);
        public abstract void Dispose();

        public virtual bool IsRunning { get; set; }

        public virtual string SerialPortName { get; set; }

        public virtual float Position { get; }
        
        public virtual string GetName()
        {
            return GetType().Name;
        }

        public virtual bool SupportVerticalMovement { get; }

        public virtual float MaxLength { get; }

        protected static MotorDirection ParseDirection(CommandArgs arguments)
        {
            var directionString = arguments.GetValue("Direction", "Forward");
            // Only the exact string "Forward" gives Forward; anything else, including "forward",
            // gives Reverse. "Forward" is the default passed to GetValue.
            return directionString.Equals("Forward") ? MotorDirection.Forward : MotorDirection.Reverse;
        }

        public virtual bool Stop()
        {
            IsRunning = false;
            DemoRunning = false;
            return true;
        }

        public virtual void AddSpecificProperties(Dictionary<string, string> dictionary)
        {
        }

        public virtual bool CheckPositionError(float movementSpeed, Util.Time timeout)
        {
            return false;
        }

        /// <summary>
        /// Moves to startLocation at movementSpeed and fires onScanStarted. It then moves on by
        /// length at scan speed and fires onScanFinished. The CheckPositionError result is not used
        /// here.
        /// </summary>
        public virtual void Scan(string mode, float startLocation, float length, float speed, float movementSpeed, float maxSpeed,
            Action onScanStarted, Action onScanFinished,
            Util.Time timeout)
        {
            CheckPositionError(movementSpeed, timeout);
            Move(startLocation, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            onScanStarted();
            Move(startLocation + length, MotorDriveMode.Absolute, Direction, speed, timeout);
            onScanFinished();
        }
        
        public virtual void Demo(float startLocation, float length, float speed,
            float movementSpeed,
            float maxSpeed,
            Action onScanStarted, Action onScanDemo, Action onScanFinished,
            Util.Time timeout)
        {
            CheckPositionError(movementSpeed, timeout);
            Move(startLocation, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            onScanStarted();
            
            // When true, setLength picks the far end (startLocation + length); when false, it
            // picks startLocation. It flips after each completed move.
            bool setLength = true;
            DemoRunning = true;
            // Calling Stop during a move clears DemoRunning, which ends the loop after that move;
            // onScanFinished then fires.
            while(DemoRunning)
            {
                // A reported position error forces the next move to the far end.
                if (CheckPositionError(movementSpeed, timeout)) setLength = true;
                Move(startLocation + (setLength ? length : 0), MotorDriveMode.Absolute, Direction, speed, timeout);
                // DemoRunning still being true means nothing stopped the demo during the move.
                // Stop() clears DemoRunning too, so it is set back to true right after. onScanDemo
                // fires after each return to startLocation.
                if (DemoRunning)
                {
                    setLength = !setLength;
                    Stop();
                    DemoRunning = true;
                    if (setLength)
                    {
                        onScanDemo();
                    }
                }
            }
            onScanFinished();
        }

        public virtual float ScanMargin => 0.1f;

        public ScanState State { get; set; } = ScanState.Idle;
        
        public static bool IsVertical(MotorDirection direction)
        {
            return direction.Equals(MotorDirection.Up) || direction.Equals(MotorDirection.Down);
        }
    }
}
