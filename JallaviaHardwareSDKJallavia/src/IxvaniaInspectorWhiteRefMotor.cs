/*
 * Configures a serial Smci motor for the white reference after clearing its stored settings:
 * relative positioning, step mode 1 and a trapezoidal ramp. It uses the same 200 steps per
 * millimetre conversion for both reading and commanding. Homing is accepted in every direction.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using System;

namespace Jallavia.Hardware.Jallavia
{
    public class IxvaniaInspectorWhiteRefMotor : Smci
    {
        public override void Initialize(CommandArgs arguments)
        {
            base.Initialize(arguments);

            Motor.SelectedPort = "COM" + SerialPort.ToString();
            Motor.Baudrate = BaudRate;
            Motor.MotorAddresse = MotorAddress;

            Motor.ResetAllSettings();
            Motor.SetPositionType((int)PositionType.Relative);
            //div by 200
            if (!Motor.SetStepMode(1))
            {
                // Initialization stops here if the controller rejects the step mode, before any
                // ramp or frequency is sent.
                throw new Exception("SMCI error: Setting StepMode.");
            }

            Motor.SetRampType((int)RampType.Trapezoidal);

            Motor.SetRamp(25);
            Motor.SetJerk(1);

            Motor.SetBrakeRamp(0);
            Motor.SetBrakeJerk(0);

            Motor.SetBreak(0.0);
            Motor.SetRepeat(1);

            Motor.SetMaxFrequency(1200);
        }

        public override float Position => Motor.GetPosition() / 200f;
        public override float Speed => 5f;

        /// <summary>
        /// Empty, so no position type and direction pair is rejected.
        /// </summary>
        protected override void VerifyHoming(PositionType posType, DriverDirection driverDir)
        {
        }

        protected override int StepsRequired(float mm)
        {
            return (int)(mm * 200);
        }
    }
}
