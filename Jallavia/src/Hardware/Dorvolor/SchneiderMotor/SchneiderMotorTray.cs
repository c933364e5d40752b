/*
 * Adapts the Schneider motor controller to the MotorDriver interface, turning tray millimetres
 * into controller steps with one per-tray factor. Initialize must run first: it creates the
 * SchneiderMotor, opens the serial link and programs the controller when needed. Move, Scan, Demo
 * and Stop then forward to that motor, and Dispose disconnects it and drops the reference.
 */
using System;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Device.Util;
using NLog;

namespace Jallavia.Hardware.Dorvolor.SchneiderMotor
{
    public class SchneiderMotorTray : MotorDriver
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private SchneiderMotor motor;
        /// <summary>
        /// Read once in Initialize (default 5000) and passed to every motor call so each millimetre
        /// value becomes step counts.
        /// </summary>
        private int trayStepsPerMillimeter;
        private string _name;

        public override void Dispose()
        {
            motor?.Disconnect();
            motor = null;
        }

        public override string GetName()
        {
            return _name;
        }

        public override void Initialize(CommandArgs arguments)
        {
            // A fresh motor is built on every Initialize, so an earlier instance is replaced
            // rather than reused.
            motor = new SchneiderMotor();
            IBreezeProgress pManager = arguments.ProgressManager;
            _name = arguments.GetValue("Name", "Dorvolor Sample Mover");
            var comPortNumber = arguments.GetValue<int>("SerialPort", -1);
            trayStepsPerMillimeter = arguments.GetValue("TrayStepsPerMillimeter", 5000);
            var reprogram = arguments.GetValueBool("Reprogram", false);

            // SerialPort = -1 asks Connect to scan the available ports; the returned ComPort then
            // carries the port that answered.
            var autoDetect = comPortNumber == -1;
            var comPort = motor.Connect(
                pManager,
                new ComPort
                {
                    Name = "COM" + comPortNumber,
                    IsAuto = autoDetect
                });
            SerialPortName = comPort.Name; //Type_1003 specific

            // This must follow Connect, because GetSerialPort returns the port Connect stored, and
            // IsProgrammed queries it.
            var program = new SchneiderMotorProgram(motor.GetSerialPort());
            if (reprogram || !program.IsProgrammed())
            {
                int switchPolarity = arguments.GetValue("SwitchPolarity", 1);
                int im = arguments.GetValue<int>("IM", -1);
                int acceleration = arguments.GetValue("Acceleration", 50000);
                int motorRunCurrent = arguments.GetValue("MotorRunCurrent", 50);
                int motorHoldingCurrent = arguments.GetValue("MotorHoldingCurrent", 40);

                Logger.Info($"Programming motor with values: switchPolarity={switchPolarity}, " +
                            $"im={im}, " +
                            $"acceleration={acceleration}, " +
                            $"motorRunCurrent={motorRunCurrent}, " +
                            $"motorHoldingCurrent={motorHoldingCurrent}");
                program.ProgramDevice(pManager, switchPolarity, im, acceleration, motorRunCurrent, motorHoldingCurrent);
            }
        }

        public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
        {
            // Home drives to the limit switch and sets Position to 0; every other mode is an
            // absolute sample move.
            if (driveMode.Equals(MotorDriveMode.Home))
            {
                motor.PerformHoming(speed, trayStepsPerMillimeter);
            }
            else
            {
                Logger.Debug("Tray move timeout: " + timeout);
                // The location is truncated, so 12.7 becomes 12, and the motor sends SP=-60000
                // with the default 5000 steps/mm.
                motor.MoveToSamplePosition(speed, (int)location, trayStepsPerMillimeter, timeout);
            }
        }

        public override void Scan(string mode, float startLocation, float length, float speed, float movementSpeed, float maxSpeed, Action onScanStarted, Action onScanFinished, Time timeout)
        {
            // endPosition is left at -1, so RunScan parks one step past the scan end and
            // afterwards Position reads -1.
            motor.RunScan(movementSpeed, maxSpeed, startLocation, length, speed, trayStepsPerMillimeter, onScanStarted, onScanFinished, timeout);
        }

        public override void Demo(float startLocation, float length, float speed, float movementSpeed, float maxSpeed, Action onScanStarted, Action onScanDemo, Action onScanFinished, Time timeout)
        {
            // RunDemo waits with no timeout until Stop sets the motor's stopped flag, so this call
            // returns only after Stop runs from another thread.
            motor.RunDemo(movementSpeed, maxSpeed, startLocation, length, speed, trayStepsPerMillimeter, onScanStarted, onScanFinished);
        }

        /// <summary>
        /// Call to stop the motor.
        /// </summary>
        /// <returns>Returns true if the motor stopped. It may fail to stop if the motor is in the middle of 
        /// a find length or a sample move</returns>
        public override bool Stop(bool stopDemo = true)
        {
            // The base stop runs before the controller stop, and the result is true whether or not
            // the motor halted.
            base.Stop(stopDemo);
            motor.Stop();
            return true;
        }

        public override float Position => motor.Position;
        public override float ScanMargin => 0.05f;
    }
}
