/*
 * Configures a serial Smci motor for relative, sinusoidally ramped moves and converts between
 * motor steps and millimetres at a fixed 200 steps per millimetre in both directions. Initialize
 * calls base.Initialize first, then copies the port, baud rate and address into Motor before any
 * setting is sent. The overrides report position, refuse homing toward the right, and publish the
 * current height as metadata.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jallavia.Hardware.Jallavia
{
    public class IxvaniaInspectorHeightMotor : Smci
    {
        public override void Initialize(CommandArgs arguments)
        {
            base.Initialize(arguments);

            // A SerialPort of 3 gives the port name "COM3".
            Motor.SelectedPort = "COM" + SerialPort.ToString();
            Motor.Baudrate = BaudRate;
            Motor.MotorAddresse = MotorAddress;

            Motor.SetPositionType((int)PositionType.Relative);

            Motor.SetRampType((int)RampType.Sinusoidal);

            Motor.SetRamp(10);
            Motor.SetJerk(1);

            Motor.SetBrakeRamp(10);
            Motor.SetBrakeJerk(0);

            Motor.SetBreak(0.0);
            Motor.SetRepeat(1);

            Motor.SetMaxFrequency(1500);
        }

        /// <summary>
        /// Inverse of StepsRequired: a count of 1000 steps reads as 5.0.
        /// </summary>
        public override float Position => Motor.GetPosition() / 200f;
        public override float Speed => 5f;

        protected override void VerifyHoming(PositionType posType, DriverDirection driverDir)
        {
            // Only this one combination throws; left homing and non-homing moves pass.
            if (driverDir == DriverDirection.Right && posType == PositionType.Homing)
            {
                throw new InvalidOperationException("Cannot home in that direction; no switch!");
            }
        }

        protected override int StepsRequired(float mm)
        {
            // The cast truncates toward zero: 1.2345 mm gives 246.9 and then 246 steps.
            return (int)(mm * 200);
        }

        public override void AddSpecificProperties(MetaDictionary dictionary)
        {
            // The invariant culture always writes the decimal point as '.', whatever the machine's
            // locale.
            dictionary.Add("Height", Position.ToString(CultureInfo.InvariantCulture));
        }
    }
}
