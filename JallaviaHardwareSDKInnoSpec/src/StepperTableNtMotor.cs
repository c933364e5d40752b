/*
 * Drives a serial stepper motor through the ComMotorCommands library as a MotorDriver. Initialize
 * scans candidate COM ports for a motor that answers, reads speed and feed limits for that motor
 * address from an XML factory-settings file, then writes a fixed parameter set. Move writes the
 * per-move parameters and starts a travel profile, then blocks in DetectRunFinished, which polls
 * the motor every 100 ms. The AutoResetEvent ties them together: Stop and Dispose set it to end
 * the poll loop early, and Move resets it before each run.
 */
using CommandsPD4I;
using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Jallavia.Hardware.InnoSpec
{
    public class StepperTableNtMotor : MotorDriver
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ComMotorCommands _motor;
        /// <summary>
        /// Set by Stop or Dispose to break the polling loop in DetectRunFinished. Move resets it
        /// before each run.
        /// </summary>
        private readonly AutoResetEvent _detectFinishAbortEvent;

        #region PropertyHelpers

        public int BaudRate { protected get; set; }

        public int MotorAddress { protected get; set; }

        public MotorDriver Handle { get; }

        public override float MaxSpeedMm => _speedMax / 1000;

        private bool _isHoming;
        /// <summary>
        /// Highest frequency in motor units, taken from the factory settings for the detected
        /// address. It caps every Move speed.
        /// </summary>
        private int _speedMax;
        /// <summary>
        /// Feed constant from the factory settings, written to the motor as the numerator in
        /// Initialize.
        /// </summary>
        private int _distancePerTurn;

        #endregion PropertyHelpers

        public event MotorRunCompletedEventHandler OnRunCompleted;

        public StepperTableNtMotor()
        {
            _motor = new ComMotorCommands();
            _detectFinishAbortEvent = new AutoResetEvent(false);
            Handle = this;
            _isHoming = false;
            _speedMax = 0;
            _distancePerTurn = 0;
        }

        public override void Dispose()
        {
            _detectFinishAbortEvent.Set();
            _motor.SerialPortSetting.GetSerialPort()?.Close();
        }

        public enum DriverDirection
        {
            Left = 0,
            Right = 1,

            NotSupported = -1
        }

        public enum PositionType
        {
            Relative = 1,
            Absolute = 2,
            Homing = 4,

            NotSupported = -1
        }

        public enum RampType
        {
            Trapezoidal = 0,
            Sinusoidal = 1,
            JerkFree = 2
        }

        public void Run()
        {
        }

        public virtual float Speed => _motor.GetMaxFrequency() / 1000.0f;

        public override float Position => _motor.GetPosition() / 1000.0f;

        /// <summary>
        /// Converts the acceleration needed from start to max frequency into a ramp register value.
        /// The non-negative speed difference is divided by accTime (200 when not positive), 11.7 is
        /// added, and 3000 divided by that is squared. Example: start 500 and max 5000 give 4500 /
        /// 200 = 22.5, then 3000 / 34.2 ≈ 87.72, squared ≈ 7694. That matches the ramp Initialize
        /// writes for the same frequencies.
        /// </summary>
        private static int CalculateRamp(int speedStart, int speedMax, double accTime)
        {
            int distance = Math.Max(0, speedMax - speedStart);

            double accTimeFactor = accTime > 0 ? accTime : 200;
            int value = (int)Math.Pow(3000 / (distance / accTimeFactor + 11.7), 2);
            // Ensure that the value will be in the valid range.
            return Math.Max(1, Math.Min(65535, value));
        }


        /// <summary>
        /// Writes the parameters in this order: position type, direction, steps, max and start
        /// frequency, ramp. Then it starts the profile and blocks until DetectRunFinished returns.
        /// Any write that returns false throws, and nothing further is sent. Mode and direction are
        /// checked before any hardware call, so an unsupported value leaves the motor untouched.
        /// </summary>
        public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
        {
            if (IsRunning) throw new InvalidOperationException("The motor is already running!");

            var positionType = GetPositionType(driveMode);
            if (positionType == PositionType.NotSupported)
            {
                throw new InvalidOperationException("The specified drive mode is not supported");
            }

            var driverDirection = GetDirection(direction);
            if (driverDirection == DriverDirection.NotSupported)
            {
                throw new InvalidOperationException("The specified direction is not supported");
            }

            // Clears a signal left over from an earlier Stop or Dispose, so the new run's poll
            // loop doesn't exit at once.
            _detectFinishAbortEvent.Reset();

            // Error code reset motor before sets

            if (_motor.HasPositionError())
            {
                // Clears a pending position error before new parameters go out. Here it is called
                // with false; the poll loop calls it with true.
                _motor.ResetPositionError(false, _motor.GetPosition());
            }

            if (!_motor.SetPositionType((int)positionType))
            {
                throw CreateMotorException("Set position type returned false");
            }

            if (!_motor.SetDirection((int)driverDirection))
            {
                throw CreateMotorException("Set direction returned false");
            }

            // Steps come from the distance magnitude alone, because the sign is carried by the
            // separate direction write.
            if (!_motor.SetSteps(StepsRequired(location)))
            {
                throw CreateMotorException("Set steps returned false");
            }

            // The requested speed is capped at the factory maximum. The start frequency is one
            // tenth of the result, e.g. 5 mm/s gives 5000 (when _speedMax allows it) and a start
            // of 500.
            var selectedSpeed = Math.Min(_speedMax, SpeedDesired(speed));
            if (!_motor.SetMaxFrequency(selectedSpeed))
            {
                throw CreateMotorException("Set speed returned false");
            }

            if (!_motor.SetStartFrequency(selectedSpeed / 10))
            {
                throw CreateMotorException("Set start speed returned false");
            }

            var ramp = CalculateRamp(selectedSpeed / 10, selectedSpeed, 200);
            if (!_motor.SetRamp(ramp))
            {
                throw CreateMotorException("Set ramp returned false");
            }

            if (!_motor.StartTravelProfile())
            {
                throw new Exception("Start travel profile returned false");
            }

            IsRunning = true;
            // Homing runs end on a different condition in DetectRunFinished, so the mode is
            // recorded before polling starts.
            _isHoming = positionType == PositionType.Homing;

            DetectRunFinished();
        }

        /// <summary>
        /// Builds the exception from the given message and the driver's own error text. If reading
        /// the driver error throws, "None" is used instead, so building the exception never fails
        /// for that reason.
        /// </summary>
        private Exception CreateMotorException(string message)
        {
            string driverError;
            try
            {
                driverError = _motor.ErrorMessageString;
            }
            catch
            {
                driverError = "None";
            }

            return new Exception("SMCI: " + message + "\nMotor driver error: " + driverError);
        }

        /// <summary>
        /// Checks the motor every 100 ms until the abort event is set or a finish condition is met.
        /// A driver error flag throws. A homing run ends only when the motor is ready and at its
        /// reference position. Any other run ends when the motor is ready, or on a position error,
        /// where the motor is stopped, its position reset from the encoder and a warning logged.
        /// The finally block clears the running and homing flags on every exit, including
        /// exceptions.
        /// </summary>
        private void DetectRunFinished()
        {

            try
            {
                while (!_detectFinishAbortEvent.WaitOne(100))
                {
                    if (_motor.ErrorFlag)
                    {
                        throw CreateMotorException("Motor returned an error during movement.");
                    }

                    if (_isHoming)
                    {
                        if (_motor.IsMotorReady() && _motor.IsAtReferencePosition())
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (_motor.HasPositionError())
                        {
                            // The position is read before Stop so the reset uses the value where
                            // the error was seen.
                            var motorPos = _motor.GetPosition();
                            Stop();
                            _motor.ResetPositionError(true, motorPos);
                            Logger.Warn($"Motor returned an position error at position: {motorPos}, resetting position using encoder value.");
                            return;
                        }

                        if (_motor.IsMotorReady())
                        {
                            return;
                        }
                    }
                }
            }
            finally
            {
                IsRunning = false;
                _isHoming = false;
            }

        }

        /// <summary>
        /// returns the number of steps required to travel the requested distance in mm.
        /// </summary>
        /// <param name="mm">requested distance in mm.</param>
        /// <returns>number of steps.</returns>
        protected virtual int StepsRequired(float mm)
        {
            // Distance in mm times 1000, taken as an absolute value and truncated, e.g. -2.5 mm
            // gives 2500 steps.
            return (int)Math.Abs(mm * 1000f);
        }

        protected virtual int SpeedDesired(float mmpsec)
        {
            // Speed in mm/s times 1000, truncated, e.g. 5 mm/s gives 5000.
            return (int)(mmpsec * 1000f);
        }

        private static DriverDirection GetDirection(MotorDirection direction)
        {
            switch (direction)
            {
                case MotorDirection.Positive:
                    return DriverDirection.Right;
                case MotorDirection.Negative:
                    return DriverDirection.Left;
                default:
                    return DriverDirection.NotSupported;
            }
        }

        protected virtual PositionType GetPositionType(MotorDriveMode driveMode)
        {
            switch (driveMode)
            {
                case MotorDriveMode.Relative:
                    return PositionType.Relative;
                case MotorDriveMode.Absolute:
                    return PositionType.Absolute;
                case MotorDriveMode.Homing:
                    return PositionType.Homing;
                default:
                    return PositionType.NotSupported;
            }
        }

        /// <summary>
        /// The quick stop is sent first, then the event is set so a blocked Move returns. The
        /// result is the driver's reply to the quick stop.
        /// </summary>
        public override bool Stop(bool stopDemo = true)
        {
            var res = _motor.QuickStopTravelProfile();

            _detectFinishAbortEvent.Set();

            return res;
        }

        /// <summary>
        /// Reads the port list or a single port, the baud rate (115200 when absent) and the
        /// requested motor address (-1 when absent). It then finds the port and the motor's actual
        /// address. Factory settings are loaded for that detected address before anything is
        /// written to the motor. Each setter that returns false aborts initialisation with an
        /// exception.
        /// </summary>
        public override void Initialize(CommandArgs arguments)
        {
            // Parse commands
            var serialPorts = arguments.GetValueList<int>("SerialPortsToTry"); // Devices normally use SerialPort
            // SerialPortsToTry takes precedence; SerialPort is used only when the list is absent,
            // and a negative value is rejected.
            if (serialPorts == null)
            {
                var serialPort = arguments.GetValue("SerialPort", -1);
                if (serialPort < 0)
                {
                    throw new Exception("SMCI error: Argument SerialPortsToTry or SerialPort was not correctly set.");
                }
                serialPorts = new List<int> { serialPort };
            }

            var baudRate = arguments.GetValue("BaudRate", -1);
            BaudRate = baudRate != -1 ? baudRate : 115200;

            var motorAddress = arguments.GetValue("MotorAddress", -1);

            Direction = ParseDirection(arguments);

            // Find USB --> COMM port
            var comPort = DetectSerialPort(motorAddress, serialPorts);

            // Store USB --> COM port
            SerialPortName = comPort.Name;

            // Read Factory Settings
            GetFactorySettings(MotorAddress);

            // Set Parameters
            _motor.SelectedPort = comPort.Name;
            _motor.Baudrate = BaudRate;
            _motor.MotorAddresse = MotorAddress;

            if (!_motor.SetStepMode(254))
            {
                throw new Exception("SMCI error: Setting StepMode.");
            }

            // The feed constant is written as _distancePerTurn / 1, so the motor's unit scale
            // follows the factory file.
            if (!_motor.SetFeedConstNum(_distancePerTurn))
            {
                throw new Exception("SMCI error: Setting FeedConstNum.");
            }

            if (!_motor.SetFeedConstDenum(1))
            {
                throw new Exception("SMCI error: Setting FeedConstDenum.");
            }

            if (!_motor.SetLimitSwitchBehavior(2, 8, 1024, 4096))
            {
                throw new Exception("SMCI error: Setting LimitSwitchBehavior.");
            }

            if (!_motor.SetInput1Selection(InputSelection.ExtRef))
            {
                throw new Exception("SMCI error: Setting Input1Selection.");
            }

            if (!_motor.SetInput2Selection(InputSelection.ExtRef))
            {
                throw new Exception("SMCI error: Setting Input2Selection.");
            }

            if (!_motor.SetInput3Selection(InputSelection.ExtRef))
            {
                throw new Exception("SMCI error: Setting Input3Selection.");
            }

            if (!_motor.SetInput4Selection(InputSelection.ExtRef))
            {
                throw new Exception("SMCI error: Setting Input4Selection.");
            }

            if (!_motor.SetInput5Selection(InputSelection.ExtRef))
            {
                throw new Exception("SMCI error: Setting Input5Selection.");
            }

            if (!_motor.SetInput6Selection(InputSelection.ExtRef))
            {
                throw new Exception("SMCI error: Setting Input6Selection.");
            }

            // Error code reset motor before sets

            if (_motor.HasPositionError())
            {
                _motor.ResetPositionError(false, _motor.GetPosition());
            }

            if (!_motor.SetPositionType(1))                  // Relative = 1 | Absolute = 2 | Homing = 4
            {
                throw new Exception("SMCI error: Setting PositionType.");
            }

            if (!_motor.SetSteps(10000))
            {
                throw new Exception("SMCI error: Setting Steps.");
            }

            if (!_motor.SetDirectionReverse(false))             // false = Don't reverse / True = Reverse Direction
            {
                throw new Exception("SMCI error: Setting DirectionReverse.");
            }

            if (!_motor.SetDirection(0))                        // Left = 0 / Right = 1
            {
                throw new Exception("SMCI error: Setting Direction.");
            }

            if (!_motor.SetStartFrequency(500))                 // 500 units per second
            {
                throw new Exception("SMCI error: Setting StartFrequency.");
            }

            if (!_motor.SetMaxFrequency(5000))                  // 5000 units per second
            {
                throw new Exception("SMCI error: Setting MaxFrequency.");
            }

            // 7694 is what CalculateRamp returns for start 500 and max 5000 with the default 200.
            if (!_motor.SetRamp(7694))                         // For slow travel profile
            {
                throw new Exception("SMCI error: Setting Ramp.");
            }

            if (!_motor.SetBrakeRamp(0))                       // 0 = Use Ramp for breaking ---> Brake Ramp == Ramp
            {
                throw new Exception("SMCI error: Setting BrakeRamp.");
            }

            if (!_motor.SetBreak(0))
            {
                throw new Exception("SMCI error: Setting Break.");
            }

            if (!_motor.SetRepeat(1))           // 1 Repeat
            {
                throw new Exception("SMCI error: Setting SetRepeat.");
            }

            if (!_motor.SetRampType(0))         // Trapezoidal = 0 | Sinusoidal = 1 | Jerk Free = 2
            {
                throw new Exception("SMCI error: Setting RampType.");
            }

            if (!_motor.SetMaxFrequency2(5000))
            {
                throw new Exception("SMCI error: Setting MaxFrequency2.");
            }

            if (!_motor.SetJerk(1))             // Jerk
            {
                throw new Exception("SMCI error: Setting Jerk.");
            }

            if (!_motor.SetBrakeJerk(0))
            {

                throw new Exception("SMCI error: Setting BrakeJerk.");
            }

            if (!_motor.SetNextOperation(0))
            {
                throw new Exception("SMCI error: Setting NextOperation.");
            }

        }

        /// <summary>
        /// Tries the ports in the given order and returns the first one where ConnectToPort
        /// succeeds. If every port fails, the last port's exception is rethrown.
        /// </summary>
        private ComPort DetectSerialPort(int motorAddress, List<int> portNumbers)
        {
            Exception lastException = null;
            foreach (var port in portNumbers)
            {
                try
                {
                    ConnectToPort(motorAddress, port);
                    return new ComPort(null) { Name = "COM" + port };
                }
                catch (Exception e)
                {
                    lastException = e;
                }

            }
            throw lastException;
        }

        /// <summary>
        /// Opens the port, sends "#*" with a carriage return and expects a reply ending in "?\r"
        /// within 25 ms. It then probes motor addresses from the factory file. If the requested
        /// address is in that list, only that address is probed; otherwise, for example with the
        /// default -1, every listed address is tried. MotorAddress is set to the first address
        /// whose reply ends in that address plus "?\r". The port is only used for probing and is
        /// disposed on return.
        /// </summary>
        private void ConnectToPort(int motorAddress, int port)
        {
            using (var serialPort = new SerialPort("COM" + port))
            {
                var carriageReturn = '\r'.ToString();
                // Open serial port
                try
                {
                    // An open failure is not thrown here; the IsOpen check below turns it into one
                    // uniform error.
                    serialPort.Open();
                }
                catch (Exception)
                {
                    // ignored
                }

                if (!serialPort.IsOpen)
                {
                    throw new Exception("SMCI error: Impossible to open serial port.");
                }

                // Set baud rate
                serialPort.BaudRate = BaudRate;
                // Try to get response from motor
                serialPort.Write("#*" + carriageReturn);
                // A fixed 25 ms wait gives the motor time to answer before ReadExisting collects
                // whatever has arrived.
                Thread.Sleep(25);
                if (!serialPort.ReadExisting().EndsWith("?" + carriageReturn))
                {
                    throw new Exception("SMCI error: No or wrong response.");
                }
                // Scan for address
                var possibleAddresses = GetPossibleMotorAddresses();
                if (possibleAddresses.Contains(motorAddress.ToString()))
                {
                    possibleAddresses = new List<string> { motorAddress.ToString() };
                }
                // -1 marks no address found, so a run without any matching reply throws below.
                MotorAddress = -1;
                foreach (var address in possibleAddresses)
                {
                    serialPort.Write("#" + address + carriageReturn);
                    Thread.Sleep(25);
                    if (!serialPort.ReadExisting().EndsWith(address + "?" + carriageReturn))
                    {
                        continue;
                    }
                    MotorAddress = Convert.ToInt32(address);
                    break;
                }
                if (MotorAddress == -1)
                {
                    throw new Exception("SMCI error: Wrong motor address.");
                }
                // Close serial port
                serialPort.Close();
            }
        }

        /// <summary>
        /// The relative file name is resolved against the process's current directory. Exactly one
        /// Purpose entry must have an ID equal to the address; zero or several matches throw.
        /// SpeedMax and DistancePerTurn are parsed as integers, and zero in either throws before
        /// any field is changed.
        /// </summary>
        private void GetFactorySettings(int motorAddress)
        {
            var settingsFile = @"NTStepperFactorySettings.xml";
            if (!File.Exists(settingsFile))
            {
                throw new Exception("SMCI error: Factory settings file does not exist.");
            }
            var purposes = XElement.Load(settingsFile)
                .Element("PurposeList")
                .Elements("Purpose")
                .Where(x => x.Element("ID").Value == motorAddress.ToString()).ToList();
            if (purposes.Count() != 1)
            {
                throw new Exception("SMCI error: Corrupt factory settings file.");
            }
            var speedMax = Convert.ToInt32(purposes[0].Element("SpeedMax").Value);
            var distancePerTurn = Convert.ToInt32(purposes[0].Element("DistancePerTurn").Value);

            if (speedMax == 0 || distancePerTurn == 0)
            {
                throw new Exception("SMCI error: Missing information in factory settings file.");
            }

            _speedMax = speedMax;
            _distancePerTurn = distancePerTurn;
        }

        /// <summary>
        /// Lists the IDs of Purpose entries whose DistancePerTurn and SpeedMax aren't the string
        /// "0". These are the addresses ConnectToPort is allowed to probe.
        /// </summary>
        private static List<string> GetPossibleMotorAddresses()
        {
            var settingsFile = @"NTStepperFactorySettings.xml";
            if (!File.Exists(settingsFile))
            {
                throw new Exception("SMCI error: Factory settings file does not exist.");
            }
            return XElement.Load(settingsFile)
                .Element("PurposeList")
                .Elements("Purpose")
                .Where(x => x.Element("DistancePerTurn").Value != "0" && x.Element("SpeedMax").Value != "0")
                .Select(x => x.Element("ID").Value).ToList();
        }
        /// <summary>
        /// Fixed value; nothing is read from the motor or the settings file.
        /// </summary>
        public override float ScanMargin
        {
            get
            {
                return 0.05f;
            }
        }
    }

}
