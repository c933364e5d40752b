/*
 * Drives a scanning table through zalnetia stages: Initialize loads a stage configuration file
 * from the ZalneTia home folder into a StageManager, then wraps the stage typed "focus" as the
 * vertical stage and the others as the translation stage. StageWrapper converts between stage
 * units and driver units, runs blocking moves and coordinates Move, Stop and Dispose through an
 * AutoResetEvent. The StageManager and its path are static, so all instances share them.
 * Initialize must run before the other members, which read the translation stage. In core-scanner
 * mode Scan steps through fixed camera positions before a constant-speed push-broom pass.
 */
using System;
using System.IO;
using System.Threading;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using zalnetia;
using NLog;

namespace Jallavia.Hardware.ZalneTia;

public class ZalneTiaStepperTableMotor : MotorDriver
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Wraps one Stage and scales by _factor, 1 for "rotation" and 10 otherwise: readings are
    /// multiplied and commands divided, so a stage position of 2.5 reads as 25 on a translation
    /// stage.
    /// </summary>
    public class StageWrapper : IDisposable
    {
        private readonly Stage _stage;
        private readonly string _type;
        private readonly AutoResetEvent _resetEvent;
        private readonly float _factor;

        public StageWrapper(Stage stage, string type)
        {
            _stage = stage;
            _type = type;
            _resetEvent = new AutoResetEvent(false);
            _factor = _type == "rotation" ? 1 : 10;
            // Enables the periodic checker that IsSpeedReached reads.
            _stage.setPeriodicMovementCheckRequired(true);
        }

        public string Type => _type;

        public float Speed
        {
            get
            {
                double speed = 0;
                _stage.getSpeed(ref speed);
                return (float)(speed * _factor);
            }
            // Clamps to the stage maximum in stage units; e.g. maximum 20 and a requested 300 on a
            // translation stage give min(20, 30) = 20.
            set
            {
                double maxSpeed = 0;
                _stage.getMaxSpeed(ref maxSpeed);
                _stage.setSpeed(Math.Min(maxSpeed,value / _factor));
            }
        }

        public float MaxSpeedMm
        {
            get
            {
                double maxSpeed = 0;
                _stage.getMaxSpeed(ref maxSpeed);
                return (float)(maxSpeed * _factor);
            }
        }

        public float MinLengthMm
        {
            get
            {
                double min = 0;
                _stage.getAbsoluteMin(ref min);
                return (float)(min * _factor);
            }
        }

        public float MaxLengthMm
        {
            get
            {
                double max = 0;
                _stage.getAbsoluteMax(ref max);
                return (float)(max * _factor);
            }
        }

        public bool IsSpeedReached
        {
            get
            {
                bool targetSpeedReached = false;
                bool moveStatusPeriodicCheckerUpdated = false;
                _stage.getMoveStatusFromPeriodicChecker(ref moveStatusPeriodicCheckerUpdated, ref targetSpeedReached);
                // True only when the checker has reported a status and that status says target
                // speed was reached.
                return moveStatusPeriodicCheckerUpdated && targetSpeedReached;
            }
        }

        public float Position
        {
            get
            {
                double current = 0;
                _stage.getPosition(ref current);
                return (float)(current * _factor);
            }
        }

        public bool IsRunning
        {
            get
            {
                bool isMoving = false;
                // A failed isMoving call is logged and read as not moving, which also ends the
                // wait in DetectRunFinished.
                ReturnCode returnCode = _stage.isMoving(ref isMoving);
                if (returnCode == ReturnCode.SUCCESS)
                    return isMoving;
                Logger.Warn("Stage isMoving command failed with: {0}", (object)returnCode);
                return false;
            }
        }

        /// <summary>
        /// Stops any current motion, then caps speed at 95% of the stage maximum; e.g. maximum 20
        /// and a requested 250 on a translation stage give min(19, 25) = 19. Home on a rotation
        /// stage moves nothing and makes the current position zero; modes other than Absolute and
        /// Home throw NotSupportedException.
        /// </summary>
        public void Move(float location, MotorDriveMode driveMode, float speed, Time timeout)
        {
            _stage.stop();
            double maxSpeed = 0;
            _stage.getMaxSpeed(ref maxSpeed);
            double speedMmps = Math.Min(maxSpeed * 0.95, speed / _factor);
            ReturnCode returnCode = _stage.setSpeed(speedMmps);
            if (returnCode != ReturnCode.SUCCESS)
                throw new Exception($"Unable to set speed {speedMmps}. Error code: {returnCode}");
            switch (driveMode)
            {
                case MotorDriveMode.Absolute:
                    returnCode = _stage.moveAbsolute(location / _factor);
                    break;
                case MotorDriveMode.Home:
                    if (_type == "rotation")
                    {
                        _stage.setCurrentAsZero();
                        returnCode = ReturnCode.SUCCESS;
                    }
                    else
                        returnCode = _stage.moveHome();
                    break;
                default:
                    throw new NotSupportedException();
            }
            if (returnCode != ReturnCode.SUCCESS)
                throw new Exception($"Movement failed. Error code: {returnCode}");
            // Cleared before waiting so a Set left from an earlier Stop does not end this wait at
            // once.
            _resetEvent.Reset();
            // Blocks the caller until the stage stops or Stop/Dispose signals the event, or throws
            // once the timeout has passed.
            DetectRunFinished(timeout);
        }

        /// <summary>
        /// Polls isMoving every 100 ms until the stage reports stopped. If stop or a poll fails it
        /// returns false without signalling; on success it sets the event, releasing a Move blocked
        /// in DetectRunFinished.
        /// </summary>
        public bool Stop()
        {
            ReturnCode returnCode = _stage.stop();
            if (returnCode != ReturnCode.SUCCESS)
                Logger.Warn("Stop command failed with: {0}", (object)returnCode);
            bool isMoving = true;
            while (isMoving && returnCode == ReturnCode.SUCCESS)
            {
                returnCode = _stage.isMoving(ref isMoving);
                Thread.Sleep(100);
            }
            if (returnCode != ReturnCode.SUCCESS)
                return false;
            _resetEvent.Set();
            return true;
        }

        /// <summary>
        /// Each pass waits up to 100 ms for the event and ends once it is signalled or IsRunning is
        /// false; the timeout is only checked between passes, so it can be exceeded by about one
        /// poll.
        /// </summary>
        private void DetectRunFinished(Time timeout)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (!_resetEvent.WaitOne(100) && IsRunning)
            {
                if (stopwatch.Elapsed > timeout.TimeSpan)
                    throw new TimeoutException($"Movement did not end within {timeout.Compact()}");
            }
        }

        /// <summary>
        /// Uses constant-acceleration kinematics: t = v / a and distance ½·a·t², which equals v² /
        /// (2a); rates are scaled by 10 on non-rotation stages, like _factor. E.g. a = 50 and v =
        /// 100 give t = 2 and distance 100. A rate of 0 gives an infinite distance for a positive
        /// speed, since double division does not throw.
        /// </summary>
        public (float distanceAcceleration, float distanceDeceleration) CalcDistance(float scanningSpeed)
        {
            double acceleration = 0;
            _stage.getAcceleration(ref acceleration);
            double deceleration = 0;
            _stage.getDeceleration(ref deceleration);
            if (_type != "rotation")
            {
                acceleration *= 10;
                deceleration *= 10;
            }
            double accelerationTime = (scanningSpeed - 0) / acceleration;
            double decelerationTime = (scanningSpeed - 0) / deceleration;
            double accelerationDistance = 0.5 * acceleration * (accelerationTime * accelerationTime);
            double decelerationDistance = 0.5 * deceleration * (decelerationTime * decelerationTime);
            return ((float)accelerationDistance, (float)decelerationDistance);
        }

        public Stage Stage => _stage;

        /// <summary>
        /// Signals the event first so a Move still waiting returns, then disposes the stage.
        /// </summary>
        public void Dispose()
        {
            _resetEvent.Set();
            _stage.Dispose();
        }
    }
    /// <summary>
    /// Static, so every instance shares it; it is reused across Initialize calls while the file in
    /// _path stays the same.
    /// </summary>
    private static StageManager _stageManager;
    private StageWrapper _translationStage;
    private StageWrapper _focusStage;
    private static string _path;
    private bool _isCoreScanner;
    /// <summary>
    /// True only during the constant-speed pass of a core scan; IsPositionReached reads it for
    /// cameras 3 to 5.
    /// </summary>
    private bool _togglePushBroom;
    /// <summary>
    /// Core-scan positions, read from integer arguments in Initialize.
    /// </summary>
    private float _rgbLocation;
    private float _lwirLocation;
    private float _mwirLocation;
    private float _lineScannersLocation;
    private int _lwirMoveBetweenCapture;
    private int _mwirMoveBetweenCapture;


    /// <summary>
    /// Dispose(false) returns at once, so finalization releases nothing; only an explicit Dispose
    /// frees the stages.
    /// </summary>
    ~ZalneTiaStepperTableMotor()
    {
        Dispose(false);
    }

    public override string GetName()
    {
        return "ZalneTia Stepper Table";
    }

    /// <summary>
    /// A StageManager loaded from a different file is disposed and reloaded; with the same file it
    /// is reused. A failed load disposes the partial state and rethrows.
    /// </summary>
    public override void Initialize(CommandArgs arguments)
    {
        string zalneTiaDefaultHome = ZalneTiaHelper.ZalneTiaDefaultHome(arguments);
        string expectedAuxiliaryJsonFilePath = Path.Combine(zalneTiaDefaultHome, "zalnetia_auxiliary.json");
        if (_stageManager != null && expectedAuxiliaryJsonFilePath != _path)
        {
            Dispose(true);
        }

        if (_stageManager == null)
        {
            _path = expectedAuxiliaryJsonFilePath;
            if (!File.Exists(_path))
                throw new FileNotFoundException("File not found " + _path);
            Logger.Info("Loading settings from " + _path);
            try
            {
                _stageManager = new StageManager();
                _stageManager.readStagesConfigFile(_path);
                _stageManager.detectStages();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error reading stages");
                Dispose(true);
                throw;
            }
        }

        // On reinitialisation a live translation stage is stopped first.
        if (_translationStage != null)
        {
            Stop(true);
        }

        _isCoreScanner = arguments.GetValueBool("isCoreScanner", false);
        _rgbLocation = arguments.GetValueInt("rgbLocation", 0);
        _lwirLocation = arguments.GetValueInt("lwirLocation", 0);
        _lwirMoveBetweenCapture = arguments.GetValueInt("lwirMoveBetweenCapture", 30);
        _mwirLocation = arguments.GetValueInt("mwirLocation", 0);
        _mwirMoveBetweenCapture = arguments.GetValueInt("mwirMoveBetweenCapture", 30);
        _lineScannersLocation = arguments.GetValueInt("lineScannersLocation", 0);

        // Each stage typed "focus" becomes the focus stage and any other the translation stage, so
        // with several non-focus stages the last one is kept.
        uint stageCount = _stageManager.getStageCount();
        if (stageCount > 0)
        {
            for (int index = 0; index < stageCount; ++index)
            {
                Stage stage = _stageManager.getStageByIndex((uint)index);
                stage.getType(out string type);

                if (type.Equals("focus"))
                {
                    _focusStage = new StageWrapper(stage, type);
                    Logger.Info("Focus stage available");
                }
                else
                {
                    _translationStage = new StageWrapper(stage, type);
                }
            }

            SerialPortName = "Auto";
            Stop();
        }

        // No non-focus stage means no translation stage, which the overrides below all depend on.
        if (_translationStage == null)
        {
            throw new StageNotFoundException("Unable to detect stage. Ensure that the stage is connected and that it is not in use by another application.");
        }
    }

    /// <summary>
    /// In core-scanner mode cameras 0 to 2 count as in position at any time, since Scan moves to
    /// their positions before starting them; cameras 3 to 5 only during the push-broom pass once
    /// the position is at or below _lineScannersLocation. Other ids and non-core mode use the base
    /// class.
    /// </summary>
    public override bool IsPositionReached(Jallavia.Hardware.Device.Devices.Cameras.Camera camera, float startPosition)
    {
        if (_isCoreScanner)
        {
            switch (camera.CameraId)
            {
                case 0:
                case 1:
                case 2:
                    return true;
                case 3:
                case 4:
                case 5:
                    return _togglePushBroom && Position <= _lineScannersLocation;
            }
        }

        return base.IsPositionReached(camera, startPosition);
    }

    public override bool SupportVerticalMovement => _focusStage != null;

    public override float MaxSpeedMm => _translationStage.MaxSpeedMm;

    public override float MinLength => _translationStage.MinLengthMm;

    public override float MaxLength => _translationStage.MaxLengthMm;

    public override bool IsSpeedReached => _translationStage.IsSpeedReached;

    public float Speed => _translationStage.Speed;

    public override string Type => _translationStage.Type;

    public override float Position => _translationStage.Position;

    public override bool IsRunning => _translationStage.IsRunning;

    public Stage TranslationStage => _translationStage.Stage;

    public override (float distanceAcceleration, float distanceDeceleration) CalcDistance(float scanningSpeed)
    {
        return _translationStage.CalcDistance(scanningSpeed);
    }

    public override Time DefaultScanTimeOut
    {
        get
        {
            return _isCoreScanner ? new Time.Minutes(10) : new Time.Minutes(1);
        }
    }

    /// <summary>
    /// Vertical directions go to the focus stage and throw when there is none; other directions
    /// move the translation stage. Both calls block until the stage stops.
    /// </summary>
    public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
    {
        if (MotorDriver.IsVertical(direction))
        {
            if (_focusStage == null)
            {
                throw new Exception("No focus stage available");
            }

            _focusStage.Move(location, driveMode, speed, timeout);
        }
        else
        {
            _translationStage.Move(location, driveMode, speed, timeout);
        }
    }

    /// <summary>
    /// In core-scanner mode startSpecificCameraByCameraId must be non-null. Camera 0 starts at the
    /// RGB position, then camera 2 at three LWIR positions and camera 1 at three MWIR positions
    /// spaced by the configured step; e.g. lwirLocation 100 and the default step 30 give 100, 130
    /// and 160. Each start is awaited for 10 or 30 seconds before the next move.
    /// </summary>
    public override void Scan(string mode, float startLocation, float length, float speed, float movementSpeed, float maxSpeed, Action onScanStarted, Action onScanFinished, Time timeout, Func<int, int, ManualResetEvent> startSpecificCameraByCameraId = null)
    {
        if (_isCoreScanner)
        {
            (float distanceAcceleration, float distanceDeceleration) = CalcDistance(speed);

            Move(_rgbLocation, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            ThreadUtil.AwaitOrThrow(startSpecificCameraByCameraId(0, 1), new Time.Seconds(10));
            Move(_lwirLocation, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            ThreadUtil.AwaitOrThrow(startSpecificCameraByCameraId(2, 1), new Time.Seconds(30));
            Move(_lwirLocation + _lwirMoveBetweenCapture, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            ThreadUtil.AwaitOrThrow(startSpecificCameraByCameraId(2, 1), new Time.Seconds(30));
            Move(_lwirLocation + (_lwirMoveBetweenCapture * 2), MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            ThreadUtil.AwaitOrThrow(startSpecificCameraByCameraId(2, 1), new Time.Seconds(30));
            Move(_mwirLocation, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            ThreadUtil.AwaitOrThrow(startSpecificCameraByCameraId(1, 1), new Time.Seconds(30));
            Move(_mwirLocation + _mwirMoveBetweenCapture, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            ThreadUtil.AwaitOrThrow(startSpecificCameraByCameraId(1, 1), new Time.Seconds(30));
            Move(_mwirLocation + (_mwirMoveBetweenCapture * 2), MotorDriveMode.Absolute, Direction, movementSpeed, timeout);
            ThreadUtil.AwaitOrThrow(startSpecificCameraByCameraId(1, 1), new Time.Seconds(30));
            
            
            // The pass starts beyond the line-scanner position by the acceleration distance, but
            // not below MinLength, so the stage is at scan speed on reaching it, and ends past the
            // scanned length by the deceleration distance. E.g. location 500, distances 20 and 20
            // and length 300 give start 520 and end 180.
            float lineScannerStart = Math.Max(MinLength, _lineScannersLocation + distanceAcceleration);
            
            onScanStarted();
            //move to pre-start location
            Move(lineScannerStart, MotorDriveMode.Absolute, Direction.Inverse(), movementSpeed, timeout);
            // Set only once the stage is at the pre-start position, so cameras 3 to 5 wait until
            // the constant-speed move brings the position down to _lineScannersLocation.
            _togglePushBroom = true;
            
            
            
            //move to scan location with constant speed
            float lineScannerEnd = _lineScannersLocation - length - distanceDeceleration;
            try
            {
                Move(lineScannerEnd, MotorDriveMode.Absolute, Direction.Inverse(), speed, timeout);
            }
            finally
            {
                // Cleared also when the move fails, so line scanners do not report ready later.
                _togglePushBroom = false;
            }
            // Reached only when the pass completed; a failed move skips onScanFinished.
            onScanFinished();

        }
        else
        {
            // scanning
            base.Scan(mode, startLocation, length, speed, movementSpeed, maxSpeed, onScanStarted, onScanFinished, timeout);
        }
    }

    /// <summary>
    /// The focus stage result is ignored; only the translation stage's stop result is returned.
    /// </summary>
    public override bool Stop(bool stopDemo = true)
    {
        base.Stop(stopDemo);
        _focusStage?.Stop();
        return _translationStage.Stop();
    }

    


    // Public implementation of Dispose pattern callable by consumers.
    public override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    // Protected implementation of Dispose pattern.
    protected void Dispose(bool freeManagedObjectsAlso)
    {
        // The static StageManager, which every instance shares, is disposed too, and the fields
        // are nulled so a repeat call does nothing.
        if (!freeManagedObjectsAlso)
            return;
        _translationStage?.Dispose();
        _focusStage?.Dispose();
        _stageManager?.Dispose();
        _stageManager = null;
        _translationStage = null;
        _focusStage = null;
    }
}

/// <summary>
/// Thrown by Initialize when detection yields no translation stage.
/// </summary>
public class StageNotFoundException : Exception
{
    public StageNotFoundException(string msg) : base(msg)
    {
        
    }
}
