using System;
using System.Collections.Generic;
using System.Threading;
using NLog;
using Jallavia.Hardware.Device.Devices.Cameras;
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

        /// <summary>
        /// One scan as the Scan command hands it to the motor. Length includes the scan margin,
        /// PathLength does not, for motors that add their own run-in and run-out to each run.
        /// StartCamera starts the capture of one camera and returns the event set when it has its
        /// frames.
        /// </summary>
        public record ScanDto(
            string Mode,
            float StartLocation,
            float Length,
            float PathLength,
            float Speed,
            float MovementSpeed,
            float MaxSpeed,
            Action OnScanStarted,
            Action OnScanFinished,
            Time TimeOut,
            IReadOnlyList<int> CameraIds,
            IRuntime Runtime,
            Func<StartCameraArguments, ManualResetEventSlim?> StartCamera,
            IBreezeProgress Progress,
            int[] FrameCounts,
            bool DisableWaits)
        {
            /// <summary>
            /// The form the motors that run their cameras one by one take it in: the length without
            /// margin, the cameras by id from the runtime, and the number of cameras the scan
            /// expects.
            /// </summary>
            public void Deconstruct(out string mode, out float startLocation, out float pathLength, out float speed,
                out float movementSpeed, out float maxSpeed, out Action onScanStarted, out Action onScanFinished,
                out Time timeOut, out Func<StartCameraArguments, ManualResetEventSlim?> startCamera,
                out Func<int?, ICamera> camera, out IBreezeProgress progress, out int[] frameCounts, out int cameraCount)
            {
                (mode, startLocation, pathLength, speed, movementSpeed, maxSpeed) = (Mode, StartLocation, PathLength, Speed, MovementSpeed, MaxSpeed);
                (onScanStarted, onScanFinished, timeOut, startCamera) = (OnScanStarted, OnScanFinished, TimeOut, StartCamera);
                (camera, progress, frameCounts, cameraCount) = (Runtime.GetCamera, Progress, FrameCounts, CameraIds.Count);
            }
        }

        /// <summary>
        /// Starts one camera for FrameCount frames; OmitCompleteAdding keeps its session open for a
        /// further step of the same scan.
        /// </summary>
        public record StartCameraArguments(int CameraId, int FrameCount, bool OmitCompleteAdding = false);

        protected MotorDriver()
        {
        }

        public Guid Id { get; set; }

        /// <summary>
        /// Receives the motor's events as (event name, message); the loader points it at the
        /// runtime's event clients.
        /// </summary>
        public Action<string, string>? EventBus { get; set; }

        private bool _publishEvents;
        private ScanState _state;

        /// <summary>
        /// From now on every change of State is sent on the EventBus, named after the motor.
        /// </summary>
        public virtual void StartEventPublication()
        {
            _publishEvents = true;
        }

        /// <summary>
        /// The base motor has reached the camera's start once a scan is under way and the position
        /// is at or past it.
        /// </summary>
        public virtual bool IsPositionReached(Camera camera, float startPosition)
        {
            return State != ScanState.Idle && Position >= startPosition;
        }

        /// <summary>
        /// Lets a motor that stops at each step for snapshot cameras move on; the base motor does
        /// not stop.
        /// </summary>
        public virtual void SignalMovement()
        {
        }

        /// <summary>
        /// Runs before a scan so the camera can settle; the base motor only warms up the camera.
        /// </summary>
        public virtual void PreCaptureWarmup(IBreezeProgress progress, ICamera camera)
        {
            camera.PreCaptureWarmup(progress);
        }

        /// <summary>
        /// The least time a scan gets, as a single move gets by default.
        /// </summary>
        public virtual Time DefaultScanTimeOut => Time.ThirtySeconds;

        /// <summary>
        /// Runs the scan as a plain move over the length with margin and returns the motor status,
        /// empty when the motor has none.
        /// </summary>
        public virtual string Scan(ScanDto scanDto)
        {
            Scan(scanDto.Mode, scanDto.StartLocation, scanDto.Length, scanDto.Speed, scanDto.MovementSpeed, scanDto.MaxSpeed,
                scanDto.OnScanStarted, scanDto.OnScanFinished, scanDto.TimeOut);
            return "";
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

        public ScanState State
        {
            get => _state;
            set
            {
                _state = value;
                if (_publishEvents)
                {
                    EventBus?.Invoke(GetName(), value.ToString());
                }
            }
        }

        public static bool IsVertical(MotorDirection direction)
        {
            return direction.Equals(MotorDirection.Up) || direction.Equals(MotorDirection.Down);
        }
    }
}
