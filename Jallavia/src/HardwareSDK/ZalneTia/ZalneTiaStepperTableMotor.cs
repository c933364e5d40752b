/*
 * Drives a motorized table through one shared zalnetia StageManager, sorting the detected stages
 * into a focus stage and a translation stage. Initialize reads a stage configuration file under
 * the home directory and detects stages, reusing the static manager until the file path changes.
 * Moves go by direction: vertical ones to the focus stage, all others to the translation stage,
 * and the status properties other than SupportVerticalMovement read the translation stage. Each
 * StageWrapper scales values between caller units and stage units, and its Move blocks until the
 * stage stops. Initialize must succeed before Move or the translation-stage properties are used,
 * since they dereference that stage.
 */
using System;
using System.IO;
using System.Threading;
using zalnetia;
using NLog;
using Jallavia.HardwareSDK.Device;
using Jallavia.HardwareSDK.Device.Devices.Motors;
using Jallavia.HardwareSDK.Device.Util;
using Math = System.Math;

namespace Jallavia.HardwareSDK.ZalneTia
{
    public class ZalneTiaStepperTableMotor : MotorDriver
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance shares one manager, while the stage fields belong to each
        /// instance.
        /// </summary>
        private static zalnetia.StageManager _stageManager;
        private StageWrapper _translationStage;
        private StageWrapper _focusStage;
        /// <summary>
        /// Path the shared manager was loaded from, compared on every Initialize.
        /// </summary>
        private static string _path;

        public ZalneTiaStepperTableMotor()
        { }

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
            var homePath = ZalneTiaHelper.ZalneTiaDefaultHome(arguments);
            var path = Path.Combine(homePath, "zalnetia_auxiliary.json");
            // Dispose(true) clears the static manager and this instance's wrappers, so the block
            // below loads the new file.
            if (_stageManager != null && path != _path)
            {
                // reload with new configuration
                Dispose(true);
            }

            if (_stageManager == null)
            {
                _path = path;
                // The file is only checked when a manager is built; a reused manager skips this.
                if (!File.Exists(_path))
                    throw new FileNotFoundException("File not found " + _path);

                Logger.Info("Loading settings from " + _path);
                try
                {
                    _stageManager = new StageManager();
                    _stageManager.readStagesConfigFile(_path);
                    _stageManager.detectStages();
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Error reading stages");
                    // The partly built manager is disposed and nulled, so the next Initialize
                    // starts from scratch.
                    Dispose(true);
                    throw;
                }
            }

            // With a reused manager, the old stages are halted before the loop below replaces the
            // wrappers.
            if (_translationStage != null)
            {
                Stop();
            }
            var stageCount = _stageManager.getStageCount();
            if (stageCount > 0)
            {
                // A stage of type "focus" becomes the focus stage and any other type the
                // translation stage; with several, the last one wins, e.g. types "linear",
                // "focus", "rotation" leave rotation as the translation stage.
                for (int i = 0; i < stageCount; i++)
                {
                    zalnetia.Stage theStage = _stageManager.getStageByIndex((uint)i);

                    string type;
                    theStage.getType(out type);
                    if (type.Equals("focus"))
                    {
                        _focusStage = new StageWrapper(theStage, type);
                        Logger.Info("Focus stage available");
                    }
                    else
                    {
                        _translationStage = new StageWrapper(theStage, type);
                    }
                }
                
                SerialPortName = "Auto";
                // Blocks until every wrapped stage reports that it is not moving.
                Stop();
            }

            // Reached when no stages were found or every stage was a focus stage.
            if (_translationStage == null)
            {
                throw new StageNotFoundException("Unable to detect stage. Ensure that the stage is connected and that it is not in use by another application.");
            }
        }

        public override bool SupportVerticalMovement => _focusStage != null;

        /// <summary>
        /// These throw NullReferenceException if Initialize did not find a translation stage.
        /// </summary>
        public override int MaxSpeedMm => _translationStage.MaxSpeedMm;

        public override bool IsSpeedReached => _translationStage.IsSpeedReached;

        public float Speed => _translationStage.Speed;

        public override string Type => _translationStage.Type;

        public override float Position => _translationStage.Position;

        public override bool IsRunning => _translationStage.IsRunning;

        /// <summary>
        /// Location and speed are in caller units, and the wrapper divides them by its factor; the
        /// call returns only when the motion has ended.
        /// </summary>
        public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
        {
            if (IsVertical(direction))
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

        public override bool Stop()
        {
            // The base Stop runs first; the focus stage is halted too, but only the translation
            // stage's result is returned.
            base.Stop();
            _focusStage?.Stop();
            return _translationStage.Stop();
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Also reached from Initialize; from the finalizer it frees nothing, as the manager is
        /// shared. Nulling the fields lets a later Initialize reload everything.
        /// </summary>
        protected void Dispose(bool freeManagedObjectsAlso)
        {
            if (!freeManagedObjectsAlso)
                return;
            _translationStage?.Dispose();
            _focusStage?.Dispose();
            _stageManager?.Dispose();
            _stageManager = null;
            _translationStage = null;
            _focusStage = null;
        }

        /// <summary>
        /// Wraps one stage; values read from the stage are multiplied by the factor and values
        /// written are divided by it, e.g. a non-rotation stage at position 2.5 reports 25.
        /// </summary>
        public class StageWrapper : IDisposable
        {
            private readonly zalnetia.Stage _stage;
            private readonly string _type;
            private readonly AutoResetEvent _resetEvent;
            private readonly float _factor;

            public StageWrapper(zalnetia.Stage stage, string type)
            {
                _stage = stage;
                _type = type;
                _resetEvent = new AutoResetEvent(false);
                _factor = _type == "rotation" ? 1 : 10;
            }

            public string Type => _type;

            public float Speed
            {
                get
                {
                    double speed = 0;
                    _stage.getSpeed(ref speed);
                    return (float) (speed * _factor);
                }
                set
                {
                    double max = 0;
                    _stage.getMaxSpeed(ref max);
                    // Clamps to the maximum in stage units: a value of 50 on a stage with maximum
                    // 3 and factor 10 sets 3.
                    _stage.setSpeed(Math.Min(max, value / _factor));
                }
            }

            public int MaxSpeedMm
            {
                get
                {
                    double max = 0;
                    _stage.getMaxSpeed(ref max);
                    // Adding 0.5 before the cast rounds to nearest: a maximum of 2.46 gives 24.6 +
                    // 0.5 = 25.1, so 25.
                    return (int) (max * _factor + 0.5);
                }
            }

            public bool IsSpeedReached
            {
                get
                {
                    var speedReached = false;
                    var reading = false;
                    _stage.getMoveStatus(ref reading, ref speedReached);
                    // True only when both flags are set.
                    return reading && speedReached;
                }
            }

            public float Position
            {
                get
                {
                    double position = 0;
                    _stage.getPosition(ref position);
                    return (float) (position * _factor);
                }
            }

            public bool IsRunning
            {
                get
                {
                    bool reading = false;
                    var rc = _stage.isMoving(ref reading);
                    // A failed query counts as not running, which also ends the wait in
                    // DetectRunFinished.
                    if (rc != ReturnCode.RC_SUCCESS)
                    {
                        Logger.Warn($"Stage isMoving command failed with: {rc}");
                        return false;
                    }
                    return reading;
                }
            }

            public void Move(float location, MotorDriveMode driveMode, float speed, Time timeout)
            {
                // Halts any running motion before the new speed and target are set.
                _stage.stop();
                double max = 0;
                _stage.getMaxSpeed(ref max);
                var selectedSpeed = Math.Min(max, speed / _factor);
                var result = _stage.setSpeed(selectedSpeed);
                if (result != ReturnCode.RC_SUCCESS)
                {
                    throw new Exception($"Unable to set speed {selectedSpeed}. Error code: {result}");
                }

                if (driveMode == MotorDriveMode.PositionAbsolute)
                {
                    result = _stage.moveAbsolute(location / _factor);
                }
                else if (driveMode == MotorDriveMode.NegativeLimit)
                {
                    // NegativeLimit homes non-rotation stages; rotation stages do not move and
                    // count as success.
                    if (_type == "rotation")
                    {
                        result = ReturnCode.RC_SUCCESS;
                    }
                    else
                    {
                        result = _stage.moveHome();
                    }
                }
                else
                {
                    throw new NotSupportedException();
                }

                if (result != ReturnCode.RC_SUCCESS)
                    throw new Exception($"Movement failed. Error code: {result}");
                // Clears any Set left by an earlier Stop, so the wait below does not end at once.
                _resetEvent.Reset();
                DetectRunFinished();
            }

            public bool Stop()
            {
                var rc = _stage.stop();
                if (rc != ReturnCode.RC_SUCCESS)
                {
                    Logger.Warn($"Stop command failed with: {rc}");
                }

                var moving = true;
                // Polls every 100 ms until the stage stops or a query fails; if the stop command
                // failed, no polling happens and false is returned.
                while (moving && rc == ReturnCode.RC_SUCCESS)
                {
                    rc = _stage.isMoving(ref moving);
                    Thread.Sleep(100);
                }

                if (rc == ReturnCode.RC_SUCCESS)
                {
                    // Wakes a Move on this wrapper that is blocked in DetectRunFinished.
                    _resetEvent.Set();
                    return true;
                }

                return false;
            }

            private void DetectRunFinished()
            {
                // Wakes every 100 ms to poll IsRunning and ends when the event is set by Stop or
                // Dispose or the stage stops; it has no upper time bound.
                while (!_resetEvent.WaitOne(100))
                {
                    if (!IsRunning)
                        break;
                }
            }

            public void Dispose()
            {
                // Releases any waiting Move before the stage is disposed.
                _resetEvent.Set();
                _stage.Dispose();
            }
        }
    }
}
