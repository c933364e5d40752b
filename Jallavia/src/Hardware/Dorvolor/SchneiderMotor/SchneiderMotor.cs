using System;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;
using NLog;

namespace Jallavia.Hardware.Dorvolor.SchneiderMotor
{
    /// <summary>
    /// This class presents an abstraction layer for the Schneider Motor controller.
    /// This abstraction should only contain calls that are motor related,
    /// no logic about the hardware such as the camera should be inside here.
    /// This is so that we can switch out another tray that uses the same motor.
    /// The serial connection to the controller is handled within this class,
    /// in the future when we possibly might get a ethernet connection the Port class
    /// should be changed for an ethernet connection.
    /// </summary>
    public class SchneiderMotor
    {
        /// <summary>
        /// Used for program and position moves; homing gets the longer HomingTimeout because it may
        /// have to travel the whole tray.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static readonly Seconds DefaultTimeout = new Seconds(30);
        public static readonly Seconds HomingTimeout = new Seconds(90);

        private SchneiderMotorPort _serialPort;
        private bool _stopped;

        /// <summary>
        /// With an auto port the serial ports are probed in turn and the one that answered is
        /// returned; otherwise the given port is opened as is and returned unchanged.
        /// </summary>
        public ComPort Connect(IBreezeProgress pManager, ComPort port)
        {
            if (port.IsAuto)
            {
                // Throws if no port answers, so after a successful return _serialPort is never
                // null.
                _serialPort = AutoConnectToSerialPort(pManager);
                if (_serialPort == null)
                {
                    throw new Exception("Failed to find motor by auto detecting com port");
                }

                return _serialPort.GetPort();
            }

            _serialPort = new SchneiderMotorPort(port);
            return port;
        }

        /// <summary>
        /// Tries to auto connect to serial port based on if a motor responds to the command sent
        /// </summary>
        /// <param name="pManager"></param>
        /// <returns></returns>
        private static SchneiderMotorPort AutoConnectToSerialPort(IBreezeProgress pManager)
        {
            // Ports are tried in the order GetAvailablePorts gives them, and the first one that
            // answers is used.
            foreach (ComPort comPort in ComPort.GetAvailablePorts())
            {
                //update progress
                if (pManager != null)
                {
                    pManager.InfoText = $"Attempting to connect to port: {comPort} ...";
                }

                //check if aborted
                if (pManager != null && pManager.IsAborted())
                {
                    // An abort stops the search at once with an exception instead of returning
                    // null.
                    throw new Exception();
                }

                //check for match
                try
                {
                    var candidate = new SchneiderMotorPort(comPort);
                    if (candidate.DetectMotor())
                    {
                        return candidate;
                    }

                    // A port that opened but gave no answer is closed again so later code can
                    // still open it.
                    candidate.Close();
                }
                catch (UnauthorizedAccessException) { } //na, don't use this port then
            }
            // Null means no port answered; Connect turns this into an exception.
            return null;
        }

        public void Disconnect()
        {
            if (_serialPort != null)
            {
                // Stop runs before Close so the controller is told to halt while the port is still
                // open.
                Stop();
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Programs the motor if it is not programmed
        /// </summary>
        /// <param name="pManager"></param>
        /// <param name="switchPolarity">polarity to open at, -1 or 1 is valid</param>
        /// <param name="im">distance between highest endpoint position and lower endpoint position</param>
        /// <param name="acceleration">The acceleration of the motor</param>
        /// <param name="motorRunCurrent">the running current of the motor</param>
        /// <param name="motorHoldingCurrent">the holding current of the motor , cannot be higher than running current</param>
        /// <param name="forceReprogram"></param>
        public void ReprogramIfNeeded(IBreezeProgress pManager, int switchPolarity, int im, int acceleration,
            int motorRunCurrent, int motorHoldingCurrent, bool forceReprogram)
        {
            // A new program object is made on every call, so the cached programmed flag never
            // carries over from a former call.
            var program = new SchneiderMotorProgram(_serialPort);

            if (forceReprogram || !program.IsProgrammed())
            {
                program.ProgramDevice(pManager, switchPolarity, im, acceleration, motorRunCurrent, motorHoldingCurrent);
            }
        }

        /// <summary>
        /// Finds the length of the tray, by passing the limit switch then measures the steps
        /// to get back over the limit switch
        /// This will also update the INST, which is the current position
        /// </summary>
        /// <param name="maxSpeed"></param>
        /// <param name="trayStepsPerMillimeter"></param>
        public int FindLength(float maxSpeed, double trayStepsPerMillimeter)
        {
            var length = 0;
            ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);

            // The program prints FINDLENGTH as its last step, after it has stored the measured
            // span in PZ and moved back to 0.
            _serialPort.SendAndAwaitProgramOrThrow(
                SchneiderMotorProgram.Program.FindLengdth,
                line => line.Contains("FINDLENGTH"),
                new Minutes(1),
                "Failed to find length, operation timed out");

            var pzValue = GetVariable("PZ");
            if (DataFormat.IsNumber(pzValue))
            {
                // PZ is in motor steps and is negative in the direction away from home. For
                // example, -1500000 steps at 5000 steps per mm gives 300 mm.
                length = (int)Math.Abs(DataFormat.ToNumber(pzValue) / trayStepsPerMillimeter);
            }

            return length;
        }

        private string GetVariable(string variable)
        {
            _serialPort.SendAndAwaitLineOrThrow("PR " + variable,
                line => line.Contains("PR " + variable),
                new Seconds(5),
                "Failed to get variable " + variable + ", operation timed out");
            return null;
        }

        /// <summary>
        /// Performs homing of the motor, setting 0 chreek position
        /// </summary>
        /// <param name="maxSpeed">The speed at which to do homing</param>
        /// <param name="trayStepsPerMillimeter"></param>
        public void PerformHoming(float maxSpeed, double trayStepsPerMillimeter)
        {
            ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);

            _serialPort.SendAndAwaitProgramOrThrow(
                SchneiderMotorProgram.Program.Homing,
                line => line.Contains("HOMING"),
                HomingTimeout,
                "Failed to perform homing, operation timed out");

            // Homing sets the controller position to 0, so the tracked position is reset to match.
            Position = 0;
        }

        public void EnterFocusState(float maxSpeed, int focusLocation, double trayStepsPerMillimeter)
        {
            ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
            // Tray positions are negative step counts on the controller. For example, focus at 20
            // mm with 5000 steps per mm gives FO=-100000.
            _serialPort.SendCommand($"FO={(int)(-focusLocation * trayStepsPerMillimeter)}");

            _serialPort.SendAndAwaitProgramOrThrow(
                SchneiderMotorProgram.Program.Focus,
                line => line.Contains("FOCUS"),
                DefaultTimeout,
                "Failed to move to focus, operation timed out");

            Position = focusLocation;
        }

        /// <summary>
        /// Moves the plate to white reference position
        /// </summary>
        /// <param name="maxSpeed">speed limit of the motor</param>
        /// <param name="whiteRefLocation"></param>
        /// <param name="trayStepsPerMillimeter"></param>
        public void EnterWhiteRefState(float maxSpeed, int whiteRefLocation, double trayStepsPerMillimeter)
        {
            ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
            _serialPort.SendCommand($"WH={(int)(-whiteRefLocation * trayStepsPerMillimeter)}");

            _serialPort.SendAndAwaitProgramOrThrow(
                SchneiderMotorProgram.Program.WhiteReference,
                line => line.Contains("WHITE"),
                DefaultTimeout,
                "Failed to move to white reference, operation timed out");

            Position = whiteRefLocation;
        }

        public void MoveToSamplePosition(float maxSpeed, int samplePosition, double trayStepsPerMillimeter, Time timeout)
        {
            ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
            _serialPort.SendCommand($"SP={(int)(-samplePosition * trayStepsPerMillimeter)}");

            // This move does not throw on timeout; a timed-out move still sets Position below.
            _serialPort.SendAwaitProgram(
                SchneiderMotorProgram.Program.SamplePositon,
                line => line.Contains("SAMPLE"),
                timeout);

            Position = samplePosition;
        }

        public void RunScan(
            float movementSpeed,
            float maxSpeed,
            float cameraStartPosition,
            float scanLength,
            float desiredSpeed,
            double trayStepsPerMillimeter,
            Action onScanStarted,
            Action onScanFinished,
            Time timeout,
            float endPosition = -1)
        {
            float scanSpeed = Math.Min(desiredSpeed, maxSpeed);
            double drawingIECStart = 10;
            // The plate starts 10 mm before the camera start so it can reach scan speed, and never
            // before 0. For example, a start at 4 mm gives a plate start at 0.
            var movingPlatePosition = Math.Max(0, cameraStartPosition - drawingIECStart);
            //Lowes the risk of different cameras, or software, triggering the possibility of haveing idenical start and target positions
            var startPos = cameraStartPosition == 0 ? cameraStartPosition + 0.10 : cameraStartPosition;
            var fromPosition = -movingPlatePosition * trayStepsPerMillimeter;
            var startMovementPosition = -startPos * trayStepsPerMillimeter;
            // Millimetres become negative steps. For example, start 50 mm and length 100 mm at
            // 5000 steps per mm give P1=-250000 and P2=-750000.
            var endMovementPosition = -(startPos + scanLength) * trayStepsPerMillimeter;
            // With no end position given, PB is one step short of P2, so it lies just inside the
            // scan end on the home side.
            var finalPosition = endPosition >= 0 ? -endPosition * trayStepsPerMillimeter : (endMovementPosition + 1);
            // When PB is not past P2, the continuous move keeps going 10 mm beyond the scan end,
            // so the speed stays steady through P2.
            var continuePosition = finalPosition > endMovementPosition
                ? -(startPos + scanLength + drawingIECStart) * trayStepsPerMillimeter
                : finalPosition;
            var accInSteps = movementSpeed * trayStepsPerMillimeter;
            var scanSpeedInSteps = scanSpeed * trayStepsPerMillimeter;

            Logger.Debug($"Scan start {startPos}, length {scanLength}, end {endPosition}, speed {scanSpeed}, timeout {timeout}");

            // Pending errors are cleared before the position and speed variables are loaded.
            _serialPort.SendCommand("PR ER");
            _serialPort.SendCommand(
                $"PA={(int)fromPosition}",
                $"PB={(int)finalPosition}",
                $"P1={(int)startMovementPosition}",
                $"P2={(int)endMovementPosition}",
                $"P3={(int)continuePosition}",
                $"V1={(int)accInSteps}",
                $"V2={(int)scanSpeedInSteps}");

            var onScanStartedEventRecieved = false;
            var onScanFinishedEventRecieved = false;
            _stopped = false;

            _serialPort.SendAndAwaitLineOrThrow(
                "EX F1",
                line =>
                {
                    // Lines holding the controller prompt are skipped so they are never taken for
                    // a status line.
                    if (line.Contains('>'))
                    {
                        return false;
                    }
                    // Each callback fires at most once, even if the controller prints its marker
                    // more than once.
                    if (!onScanStartedEventRecieved && line.Contains("P1"))
                    {
                        onScanStartedEventRecieved = true;
                        onScanStarted();
                    }
                    else if (!onScanFinishedEventRecieved && line.Contains("P2"))
                    {
                        onScanFinishedEventRecieved = true;
                        onScanFinished();
                    }
                    else if (line.Contains("PB"))
                    {
                        return true;
                    }

                    // Stop sets _stopped, so the next line received ends the wait without a
                    // timeout.
                    return _stopped;
                },
                timeout,
                "Failed to perform scan, operation timed out (" + timeout.Compact() + ")");

            // With the default end of -1 this sets Position to -1.
            Position = endPosition;
        }

        public void RunDemo(
            float movementSpeed,
            float maxSpeed,
            float cameraStartPosition,
            float scanLength,
            float desiredSpeed,
            double trayStepsPerMillimeter,
            Action onScanStarted,
            Action onScanFinished,
            float endPosition = -1)
        {
            float scanSpeed = Math.Min(desiredSpeed, maxSpeed);
            int drawingIECStart = 10;
            // Here PA lies 10 mm beyond the camera start, unlike RunScan where it lies 10 mm
            // before it.
            double fromPosition = -Math.Max(0f, cameraStartPosition + drawingIECStart) * trayStepsPerMillimeter;
            double endMovementPosition = -(cameraStartPosition + scanLength) * trayStepsPerMillimeter;
            var finalPosition = endPosition >= 0f ? -endPosition * trayStepsPerMillimeter : (endMovementPosition + 1);
            var continuePosition = finalPosition > endMovementPosition
                ? -(cameraStartPosition + scanLength) * trayStepsPerMillimeter
                : finalPosition;
            var accInSteps = movementSpeed * trayStepsPerMillimeter;
            var scanSpeedInSteps = scanSpeed * trayStepsPerMillimeter;

            _serialPort.SendCommand("PR ER");
            _serialPort.SendCommand(
                $"PA={(int)fromPosition}",
                $"P3={(int)continuePosition}",
                $"V1={(int)accInSteps}",
                $"V2={(int)scanSpeedInSteps}");

            _stopped = false;
            onScanStarted();
            _serialPort.SendCommand("EX DM");
            // The demo program loops without end on the controller, so this call only returns once
            // Stop sets _stopped.
            ThreadUtil.AwaitOrThrow(
                () => _stopped,
                Time.Forever,
                "");

            onScanFinished();

            Position = endPosition;
        }

        public float Position { get; set; }

        public void Stop()
        {
            _serialPort.SendCommand("PR ER");
            // The escape character is sent to halt the running controller program.
            _serialPort.SendCommand("\u001b");
            // Releases every waiting line callback so any blocked scan or move call returns.
            _serialPort.Stop();
            _stopped = true;
        }

        private void ClearErrorAndSetSpeed(float maxSpeed, double trayStepsPerMillimeter)
        {
            _serialPort.SendCommand("PR ER");
            _serialPort.SendCommand($"V4={(int)(maxSpeed * trayStepsPerMillimeter)}");
            // V5 is one fiftieth of the top speed in steps. For example, 10 mm/s at 5000 steps per
            // mm gives V4=50000 and V5=1000.
            _serialPort.SendCommand($"V5={(int)((maxSpeed * trayStepsPerMillimeter) / 50.0)}");
        }

        public SchneiderMotorPort GetSerialPort()
        {
            return _serialPort;
        }
    }
}
