/*
 * Drives a stepper axis over a serial link through ComMotorCommands. Initialize reads the port,
 * baud rate and address from the arguments, and subclasses copy them onto Motor and set the motion
 * profile. Move maps the generic drive mode and direction to driver codes and lets the subclass
 * refuse homing. It then sends the position type, direction and step count, starts the travel
 * profile and blocks until the run ends. Stop and Dispose signal the shared AutoResetEvent to end
 * that wait, and _moveLock guards IsRunning between Move and DetectRunFinished.
 */
using CommandsPD4I;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using System;
using Time = Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Jallavia
{
    /// <summary>
    /// Base for Nanotec SMCI stepper drivers using the PD4I command set; subclasses supply step
    /// scaling and homing rules.
    /// </summary>
    public abstract class Smci : MotorDriver
    {
        /// <summary>
        /// Values are cast to int for Motor.SetDirection; NotSupported marks a MotorDirection with
        /// no mapping, and Move rejects it before any command is sent.
        /// </summary>
        public enum DriverDirection
        {
            Left = 0,
            Right = 1,
            NotSupported = -1,
        }

        /// <summary>
        /// Subclasses cast these members to int for SetRampType, so their order (0, 1, 2) is what
        /// the driver receives.
        /// </summary>
        public enum RampType
        {
            Trapezoidal,
            Sinusoidal,
            JerkFree
        }

        /// <summary>
        /// Values are cast to int for SetPositionType; NotSupported marks a drive mode with no
        /// mapping.
        /// </summary>
        public enum PositionType
        {
            Relative = 1,
            Absolute = 2,
            Homing = 4,
            NotSupported = -1,
        }
        
        /// <summary>
        /// Shared with subclasses, which set its port, baud rate, address and profile in their
        /// Initialize.
        /// </summary>
        protected readonly ComMotorCommands Motor;
        /// <summary>
        /// Created unsignalled; Move resets it before each run, and Stop or Dispose set it to end
        /// the wait in DetectRunFinished.
        /// </summary>
        private readonly System.Threading.AutoResetEvent _resetEvent;
        private readonly object _moveLock;
        
        /// <summary>
        /// Public setters with protected getters, so only subclasses read these values back.
        /// </summary>
        public int SerialPort { protected get; set; }
        public int BaudRate { protected get; set; }
        public int MotorAddress { protected get; set; }
        
        public MotorDriver Handle { get; }
        
        protected Smci()
        {
            Motor = new ComMotorCommands();
            _resetEvent = new System.Threading.AutoResetEvent(false);
            Direction = default(MotorDirection);
            _moveLock = new object();

            Handle = this;
        }

        /// <summary>
        /// Only signals the event, so a Move still waiting in DetectRunFinished returns.
        /// </summary>
        public override void Dispose()
        {
            _resetEvent.Set();
        }

        public void Run()
        {
        }

        public virtual float Speed => 1;

        /// <summary>
        /// Raw step count from the driver; subclasses divide it by their own scale.
        /// </summary>
        public override float Position => Motor.GetPosition();

        public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
        {
            // The lock makes the IsRunning check and set atomic against concurrent Move calls and
            // the reset in DetectRunFinished.
            lock (_moveLock)
            {
                if (IsRunning)
                {
                    throw new InvalidOperationException("The motor is already running!");
                }

                // Position maps to Relative, Velocity to Absolute and Homing to Homing; any other
                // mode gives NotSupported.
                var posType = GetPositionType(driveMode);
                if (posType == PositionType.NotSupported)
                {
                    throw new InvalidOperationException("The specified drive mode is not supported");
                }

                var driverDir = GetDirection(direction);
                if (driverDir == DriverDirection.NotSupported)
                {
                    throw new InvalidOperationException("The specified direction is not supported");
                }

                // Subclasses reject homing in a direction that has no limit switch.
                VerifyHoming(posType, driverDir);

                if (!Motor.SetPositionType((int)posType))
                {
                    throw CreateMotorException("Set position returned false");
                }

                if (!Motor.SetDirection((int)driverDir))
                {
                    throw CreateMotorException("Set direction returned false");
                }

                // Converts the location with the subclass scale, e.g. 2.5 at 200 steps per unit
                // gives 500; the base version truncates, so 2.7 gives 2.
                if (!Motor.SetSteps(StepsRequired(location)))
                {
                    throw CreateMotorException("Set steps returned false");
                }

                // An AutoResetEvent set earlier with no waiter stays signalled, so without this
                // reset the wait could end at once.
                _resetEvent.Reset();
                if (!Motor.StartTravelProfile())
                {
                    throw new Exception("Could not start travel profile");
                }

                // Set only after the profile has started, so a failed start leaves Direction and
                // IsRunning unchanged.
                Direction = direction;
                IsRunning = true;
                // Blocks the caller, polling every 100 ms, until the motor is ready, reports an
                // error, or Stop or Dispose signals the event.
                DetectRunFinished();
            }
        }

        private Exception CreateMotorException(string message)
        {
            string error;
            try
            {
                // Reading the error string can itself throw, so the original message is kept in
                // any case.
                error = Motor.ErrorMessageString;
            }
            catch
            {
                error = "None";
            }

            return new Exception($"SMCI: {message}\nMotor driver error: {error}");
        }

        private void DetectRunFinished()
        {
            try
            {
                // WaitOne returns true when the event is set and ends the loop; on each 100 ms
                // timeout the error flag is checked before readiness.
                while (!_resetEvent.WaitOne(100))
                {
                    if (Motor.ErrorFlag)
                    {
                        throw CreateMotorException($"Motor returned an error during movement.");
                    }

                    if (Motor.IsMotorReady())
                    {
                        break;
                    }
                }
            }
            finally
            {
                // IsRunning is cleared even when an error is thrown, so a failed move does not
                // block later moves.
                lock (_moveLock)
                {
                    // Move still holds _moveLock on this thread, and Monitor locks are reentrant,
                    // so taking it again here does not block.
                    IsRunning = false;
                }
            }
        }

        protected virtual int StepsRequired(float mm)
        {
            return (int)mm;
        }

        protected abstract void VerifyHoming(PositionType posType, DriverDirection driverDir);

        private static DriverDirection GetDirection(MotorDirection direction)
        {
            return direction switch
            {
                MotorDirection.Right => DriverDirection.Right,
                MotorDirection.Left => DriverDirection.Left,
                _ => DriverDirection.NotSupported
            };
        }

        /// <summary>
        /// Virtual, so a subclass can map drive modes to different position types.
        /// </summary>
        protected virtual PositionType GetPositionType(MotorDriveMode driveMode)
        {
            return driveMode switch
            {
                MotorDriveMode.Position => PositionType.Relative,
                MotorDriveMode.Velocity => PositionType.Absolute,
                MotorDriveMode.Homing => PositionType.Homing,
                _ => PositionType.NotSupported
            };
        }

        public override bool Stop(bool stopDemo = true)
        {
            base.Stop();
            // Stop does not take _moveLock, so it can run while Move is blocked waiting.
            var result =  Motor.QuickStopTravelProfile();
            // Wakes DetectRunFinished so the blocked Move returns.
            _resetEvent.Set();
            return result;
        }

        public override void Initialize(CommandArgs arguments)
        {
            // -1 stands for a missing argument; the port is required, so it throws here.
            var com = arguments.GetValue("SerialPort", -1);
            if (com == -1)
            {
                throw new Exception("SMCI error: Argument SerialPort was not correctly set.");
            }

            SerialPort = com;

            var baudRate = arguments.GetValue("BaudRate", -1);
            // A missing baud rate defaults to 115200 and a missing address defaults to 1; the
            // serial port has no default.
            BaudRate = baudRate != -1 ? baudRate : 115200;

            var address = arguments.GetValue("MotorAddress", -1);
            MotorAddress = address == -1 ? 1 : address;
        }
    }
}
