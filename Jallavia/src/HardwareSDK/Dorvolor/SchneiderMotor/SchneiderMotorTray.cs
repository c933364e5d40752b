/*
 * Adapts SchneiderMotor to MotorDriver. Initialize reads the settings, connects, and uploads the
 * programs when asked to or when the version check fails. The move, scan, demo and stop calls
 * forward to the motor with the configured steps per millimetre.
 */
using System;
using NLog;
using Jallavia.HardwareSDK.Device;
using Jallavia.HardwareSDK.Device.Devices.Motors;
using Jallavia.HardwareSDK.Device.Devices.Serial;
using Jallavia.HardwareSDK.Device.Util.Time;

namespace Jallavia.HardwareSDK.Dorvolor.SchneiderMotor;

public class SchneiderMotorTray : MotorDriver
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private SchneiderMotor motor;

    private int trayStepsPerMillimeter;
    private string _name;


    /// <summary>
    /// Disconnect stops the motor and closes the port; clearing the field makes a second Dispose do
    /// nothing.
    /// </summary>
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
        motor = new SchneiderMotor();
        var pManager = arguments.ProgressManager;
        _name = arguments.GetValue("Name", "Dorvolor Sample Mover");

        // The default of -1 selects auto detection; any other number n opens COMn, so 3 gives
        // COM3.
        var serialPort = arguments.GetValue("SerialPort", -1);
        trayStepsPerMillimeter = arguments.GetValue("TrayStepsPerMillimeter", 5000);
        var reprogram = arguments.GetValueBool("Reprogram", false);

        var isAuto = serialPort == -1;
        var port = motor.Connect(pManager, new ComPort()
        {
            Name = "COM" + serialPort,
            IsAuto = isAuto
        });

        // Stores the port actually used, which after auto detection is the one that answered.
        SerialPortName = port.Name;


        var program = new SchneiderMotorProgram(motor.GetSerialPort());
        if (reprogram || !program.IsProgrammed())
        {
            var switchPolarity = arguments.GetValue("SwitchPolarity", 1);
            // Written into the device variable IM, which the homing and length programs use in
            // their SL and MR commands.
            var im = arguments.GetValue("IM", -1);
            var acceleration = arguments.GetValue("Acceleration", 50000);
            var motorRunCurrent = arguments.GetValue("MotorRunCurrent", 50);
            var motorHoldingCurrent = arguments.GetValue("MotorHoldingCurrent", 40);

            Logger.Info($"Programming motor with values: switchPolarity={switchPolarity}, " +
                        $"im={im}, " +
                        $"acceleration={acceleration}, " +
                        $"motorRunCurrent={motorRunCurrent}, " +
                        $"motorHoldingCurrent={motorHoldingCurrent}");

            program.ProgramDevice(pManager, switchPolarity, im, acceleration, motorRunCurrent, motorHoldingCurrent);
        }
    }

    public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed,
        Time timeout)
    {
        // Homing ignores location and timeout; the motor's own 90-second homing timeout applies
        // instead.
        if (driveMode.Equals(MotorDriveMode.ABSOLUTE_HOME))
        {
            motor.PerformHoming(speed, this.trayStepsPerMillimeter);
            return;
        }

        Logger.Debug("Tray move timeout: " + timeout);
        // The location is truncated to whole millimetres before conversion to steps.
        motor.MoveToSamplePosition(speed, (int) location, this.trayStepsPerMillimeter, timeout);
    }

    public override void Scan(string mode, float startLocation, float length, float speed, float movementSpeed,
        float maxSpeed, Action onScanStarted, Action onScanFinished, Time timeout)
    {
        // No end position is passed, so RunScan returns past the scan end and Position becomes -1.
        float stopLocation = -1;
        motor.RunScan(movementSpeed, maxSpeed, startLocation, length, speed, this.trayStepsPerMillimeter, onScanStarted,
            onScanFinished, timeout, stopLocation);
    }

    public override void Demo(float startLocation, float length, float speed, float movementSpeed, float maxSpeed,
        Action onScanStarted, Action onScanDemo, Action onScanFinished, Time timeout)
    {
        motor.RunDemo(movementSpeed, maxSpeed, startLocation, length, speed, this.trayStepsPerMillimeter, onScanStarted,
            onScanFinished);
    }

    public override bool Stop()
    {
        // base.Stop runs first, then the motor's stop releases pending waits; the method reports
        // true in every case.
        base.Stop();
        motor.Stop();

        return true;
    }

    public override float Position => motor.Position;

    public override float ScanMargin => 0.05f;
}
