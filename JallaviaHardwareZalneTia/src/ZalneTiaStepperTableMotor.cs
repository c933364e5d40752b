/*
 * Drives a motorized table and an optional focus axis through the zalnetia stage library, exposing
 * them as a MotorDriver. Initialize loads the stage configuration from zalnetia_auxiliary.json in
 * the configured folder into a StageManager held in a static field. That manager is shared by all
 * instances and rebuilt only when the file path changes. Each detected stage is wrapped in a
 * StageWrapper: the one typed "focus" serves vertical moves and the other serves everything else.
 * StageWrapper converts between stage units and driver values and runs blocking moves that poll
 * until the stage stops, with an AutoResetEvent that lets Stop and Dispose cut the wait short.
 */
using zalnetia;
using NLog;
using Logger = NLog.Logger;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.ZalneTia;

public class ZalneTiaStepperTableMotor : MotorDriver
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    protected string AuxiliaryJsonFilePath = "";
    /// <summary>
    /// Static: disposing any instance disposes and clears it for every instance.
    /// </summary>
    private static StageManager? _stageManager;
    /// <summary>
    /// Path the shared manager was loaded from; Initialize compares it with the expected path to
    /// decide whether to rebuild.
    /// </summary>
    private static string _stageManagerPath = "";

    private StageWrapper? _translationStage;
    private StageWrapper? _focusStage;
    /// <summary>
    /// _isCoreScanner switches IsPositionReached to camera-id rules; the push-broom flag and the
    /// line-scanner location apply to camera ids 3 to 5.
    /// </summary>
    private bool _isCoreScanner;
    private bool _togglePushBroom;
    private float _lineScannersLocation;
    
    
    /// <summary>
    /// The finalizer passes false, which makes Dispose(bool) do nothing, so native stage objects
    /// are released only by an explicit Dispose.
    /// </summary>
    ~ZalneTiaStepperTableMotor()
    {
        Dispose(false);
    }

    public override string GetName()
    {
        return "ZalneTia Stepper Table";
    }

    public override void Initialize(CommandArgs arguments)
    {
        var expectedAuxiliaryJsonFilePath =
            Path.Combine(ZalneTiaHelper.GetFolderOrDefault(arguments), "zalnetia_auxiliary.json");

        // We need to reinitialize the stage manager if the path has changed.
        if (_stageManager is not null && expectedAuxiliaryJsonFilePath != _stageManagerPath)
            Dispose(true);

        if (_stageManager is null)
        {
            AuxiliaryJsonFilePath = expectedAuxiliaryJsonFilePath;
            _stageManagerPath = expectedAuxiliaryJsonFilePath;

            // A missing file fails here before any native object is created, which leaves
            // _stageManager null for the next call.
            if (!File.Exists(AuxiliaryJsonFilePath)) 
                throw new FileNotFoundException($"File not found {AuxiliaryJsonFilePath}");

            Logger.Info($"Loading settings from {AuxiliaryJsonFilePath}");

            try
            {
                _stageManager = new StageManager();
                _stageManager.readStagesConfigFile(AuxiliaryJsonFilePath);
                _stageManager.detectStages();
            }
            catch (Exception e)
            {
                // Disposing on failure leaves _stageManager null, so the next Initialize retries
                // from scratch instead of using a half-configured manager.
                Logger.Warn(e,$"Error reading stages");
                Dispose(true);
                throw;
            }
        }

        // When stages are already wrapped, the current motion is stopped before the wrappers are
        // replaced.
        if (_translationStage is not null)
            Stop();

        var stageCount = _stageManager.getStageCount();
        if (stageCount > 0)
        {
            // List the stages
            for (uint i = 0; i < stageCount; i++)
            {
                var stage = _stageManager.getStageByIndex(i);
                stage.getType(out var type);
                // Only the exact type "focus" becomes the focus axis; every other type becomes the
                // translation stage, so with several such stages the last one detected wins.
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
            // Halts both axes and waits until the translation stage reports it is stationary
            // before the driver is used.
            Stop();
        }

        // Also reached when the manager detects no stages at all.
        if (_translationStage == null)
            throw new StageNotFoundException("Unable to detect stage. Ensure that the stage is connected and that it is not in use by another application.");
    }

    public override bool IsPositionReached(global::Jallavia.Hardware.Device.Devices.Cameras.Camera camera, float startPosition)
    {
        // For a core scanner, cameras 0 to 2 are always ready; cameras 3 to 5 are ready only while
        // push-broom is on and Position is at or below the line-scanner location (e.g. 118 against
        // 120 gives true); any other id, or a non-core scanner, uses the base rule.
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

    /// <summary>
    /// These members use the translation stage without a null check, so they need a successful
    /// Initialize first.
    /// </summary>
    public override float MaxSpeedMm => _translationStage!.MaxSpeedMm;

    public override float MinLength => _translationStage!.MinLengthMm;

    public override float MaxLength => _translationStage!.MaxLengthMm;

    public override bool IsSpeedReached => _translationStage!.IsSpeedReached;

    public float Speed => _translationStage!.Speed;

    public override string Type => _translationStage!.Type;

    public override float Position => _translationStage!.Position;

    public override bool IsRunning => _translationStage!.IsRunning;

    public Stage TranslationStage => _translationStage!.Stage;

    public override (float accDistance, float decDistance) CalcDistance(float scanningSpeed)
    {
        return _translationStage!.CalcDistance(scanningSpeed);
    }

    public override Time DefaultScanTimeOut => new Time.Minutes(1);


    public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed,
        Time timeout)
    {
        
        // A vertical direction goes to the focus axis; every other direction moves the translation
        // stage, even when a focus stage exists.
        if (IsVertical(direction))
        {
            if (_focusStage == null)
                throw new Exception("No focus stage available");

            _focusStage.Move(location, driveMode, speed, timeout);
        }
        else
        {
            _translationStage!.Move(location, driveMode, speed, timeout);
        }
    }

    public override bool Stop(bool stopDemo = true)
    {
        // The base stop runs first; the focus stop result is ignored, so the return value reflects
        // only the translation stage.
        base.Stop(stopDemo);
        _focusStage?.Stop();
        return _translationStage!.Stop();
    }

    public override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Stages are released before the manager that detected them, then all three fields are nulled
    /// so that Initialize rebuilds them.
    /// </summary>
    protected void Dispose(bool freeManagedObjectsAlso)
    {
        if (!freeManagedObjectsAlso)
            return;
        _translationStage?.Dispose();
        _focusStage?.Dispose();
        _stageManager?.Dispose();
        _stageManager = null;
        _focusStage = null;
        _translationStage = null;
    }

    public class StageWrapper : IDisposable
    {
        private readonly Stage _stage;
        private readonly string _type;
        private readonly System.Threading.AutoResetEvent _resetEvent;

        /// <summary>
        /// Scale between stage units and driver values: 1 for a "rotation" stage and 10 otherwise,
        /// so a linear stage at 2.5 reads as Position 25 and a move to 25 is sent as 2.5.
        /// </summary>
        private readonly float _factor;

        public StageWrapper(Stage stage, string type)
        {
            _stage = stage;
            _type = type;
            _resetEvent = new System.Threading.AutoResetEvent(false);

            _factor = _type == "rotation" ? 1 : 10;
            // Enables the library's periodic movement checker, which IsSpeedReached reads its move
            // status from.
            _stage.setPeriodicMovementCheckRequired(true);
        }

        public string Type => _type;

        public float Speed
        {
            get
            {
                double current = 0;
                _stage.getSpeed(ref current);
                return (float)(current * _factor);
            }

            set
            {
                double maxSpeed = 0;
                _stage.getMaxSpeed(ref maxSpeed);
                // Divides by the factor and clamps to the stage maximum; for example 300 on a
                // linear stage with maximum 20 becomes min(20, 30) = 20.
                _stage.setSpeed(Math.Min(maxSpeed, value / _factor));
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
                double minLength = 0;
                _stage.getAbsoluteMin(ref minLength);
                return (float)(minLength * _factor);
            }
        }

        public float MaxLengthMm
        {
            get
            {
                double maxLength = 0;
                _stage.getAbsoluteMax(ref maxLength);
                return (float)(maxLength * _factor);
            }
        }

        public bool IsSpeedReached
        {
            get
            {
                var speedReached = false;
                var movementStarted = false;
                _stage.getMoveStatusFromPeriodicChecker(ref movementStarted, ref speedReached);
                // True only once the checker reports that the move has started and has reached its
                // set speed.
                return movementStarted && speedReached;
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
                var isMoving = false;
                var returnCode = _stage.isMoving(ref isMoving);

                // A failed query reads as not moving, which ends the wait in DetectRunFinished
                // early.
                if (returnCode== ReturnCode.zalnetia_node_return_OK)
                    return isMoving;
                
                Logger.Warn($"Stage isMoving command failed with: {returnCode}");
                return false;
            }
        }

        public void Move(float location, MotorDriveMode driveMode, float speed, Time timeout)
        {
            // Any running motion is stopped before the speed and target are changed.
            _stage.stop();

            // Speed is capped at 95% of the stage maximum; for example 250 on a linear stage with
            // maximum 20 becomes min(19, 25) = 19 stage units.
            double maxSpeed = 0;
            _stage.getMaxSpeed(ref maxSpeed);
            var speedMmps = Math.Min(maxSpeed * 0.95, speed / _factor); // setSpeed causes internal error if speed is too high

            var rCode = _stage.setSpeed(speedMmps);
            if (rCode != ReturnCode.zalnetia_node_return_OK)
                throw new Exception($"Unable to set speed {speedMmps}. Error code: {rCode}");
            switch (driveMode)
            {
                case MotorDriveMode.Position:
                    rCode = _stage.moveAbsolute(location / _factor);
                    break;
                // For Found, a rotation stage takes its current angle as zero without moving,
                // while other stages run their homing move.
                case MotorDriveMode.Found:
                    if (_type == "rotation")
                    {
                        _stage.setCurrentAsZero();
                        rCode = ReturnCode.zalnetia_node_return_OK;
                    }
                    else
                    {
                        rCode = _stage.moveHome();
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }

            if (rCode == ReturnCode.zalnetia_node_return_OK)
            {
                // Reset clears any signal left by an earlier Stop, so the wait ends early only on
                // a Stop or Dispose during this move.
                _resetEvent.Reset();
                // This blocks until the stage stops or Stop/Dispose sets the event; it polls every
                // 100 ms and throws once the timeout has passed.
                DetectRunFinished(timeout);

                return;
            }

            // A rejected move or homing command surfaces its return code.
            throw new Exception($"Movement failed. Error code: {rCode}");
        }

        public bool Stop()
        {
            var rCode = _stage.stop();
            if (rCode != ReturnCode.zalnetia_node_return_OK)
                Logger.Warn($"Stop command failed with: {rCode}");

            // Polls isMoving every 100 ms until the stage is stationary; a failed stop or a failed
            // query ends the loop and makes the result false.
            var isMoving = true;
            while (isMoving && rCode == ReturnCode.zalnetia_node_return_OK)
            {
                rCode = _stage.isMoving(ref isMoving);
                Thread.Sleep(100);
            }

            if (rCode == ReturnCode.zalnetia_node_return_OK)
            {
                // Wakes a Move that is blocked in DetectRunFinished, if there is one.
                _resetEvent.Set();
                return true;
            }

            return false;
        }

        private void DetectRunFinished(Time timeout)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Each pass waits up to 100 ms for Stop or Dispose. Otherwise it returns once the
            // stage stops moving, or throws TimeoutException when the timeout has passed while the
            // stage still moves.
            while (!_resetEvent.WaitOne(100))
            {
                if (!IsRunning)
                    break;
                if (stopwatch.Elapsed > timeout.TimeSpan)
                    throw new TimeoutException($"Movement did not end within {timeout.Compact()}");
            }
        }

        public (float AccelerationDistance, float DecelerationDistance) CalcDistance(float scanningSpeed)
        {
            // The stage does include acceleration, but we need to mm/s^2
            double acceleration = 0;
            _stage.getAcceleration(ref acceleration);
            
            double deceleration = 0;
            _stage.getDeceleration(ref deceleration);
            
            // Uses the same factor of 10 as _factor to convert linear stage values to driver
            // units; rotation values stay as they are.
            if (_type != "rotation")
            {
                acceleration *= 10;
                deceleration *= 10;
            }

            // Time to reach speed is v/a and the distance is 0.5*a*t^2, i.e. v^2/(2a): speed 20
            // with acceleration 100 gives t = 0.2 and distance 2. Zero acceleration makes the
            // double division give infinity, or NaN when the speed is also zero.
            double accelerationTime = (scanningSpeed - 0) / acceleration;
            double decelerationTime = (scanningSpeed - 0) / deceleration;
            
            
            double accelerationDistance = 0.5 * acceleration * accelerationTime * accelerationTime;
            double decelerationDistance= 0.5 * deceleration * decelerationTime * decelerationTime;

            return ((float)accelerationDistance, (float)decelerationDistance);
        }

        public Stage Stage => _stage;


        public void Dispose()
        {
           _resetEvent.Set(); // Ensure that the reset event is set, so that the thread can finish
            _stage.Dispose();
        }
    }
}

/// <summary>
/// Derives from MotorNotFoundException, so handlers for that type also catch a missing stage.
/// </summary>
public class StageNotFoundException(string msg) : MotorNotFoundException(msg);
