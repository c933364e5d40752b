// Stands in for Nanotec's CommandsPD4I library (ComMotorCommands and Command.Constants) that the SMCI
// drivers (Smci, StepperTableNtMotor) call: the library speaks the PD4-I serial protocol to Nanotec motors,
// and neither the library nor any such motor is on these machines. No motor answers: every command fails
// with ErrorFlag set and an ErrorMessageString naming the port and address, as the library reports a
// motor that does not reply. InputSelection, which the library declares in Command.Constants, is declared
// here: a root namespace named Command would hide the runtime's Command types from every file that imports them.
using System.IO.Ports;

namespace CommandsPD4I
{
    public enum InputSelection
    {
        ExtRef
    }

    public class SerialPortSetting
    {
        // The library opens the port when a motor answers; none does here, so no port is ever open.
        public SerialPort? GetSerialPort() => null;
    }

    public class ComMotorCommands
    {
        public string SelectedPort { get; set; } = "";
        public int Baudrate { get; set; }
        public int MotorAddresse { get; set; }
        public SerialPortSetting SerialPortSetting { get; } = new();
        public bool ErrorFlag { get; private set; }
        public string ErrorMessageString { get; private set; } = "";

        private bool NoAnswer(string command)
        {
            ErrorFlag = true;
            ErrorMessageString = $"{command}: no motor answers on {SelectedPort} at address {MotorAddresse}";
            return false;
        }

        private int NoValue(string command)
        {
            NoAnswer(command);
            return 0;
        }

        public int GetPosition() => NoValue(nameof(GetPosition));
        public int GetMaxFrequency() => NoValue(nameof(GetMaxFrequency));
        public bool IsMotorReady() => NoAnswer(nameof(IsMotorReady));
        public bool HasPositionError() => NoAnswer(nameof(HasPositionError));
        public bool IsAtReferencePosition() => NoAnswer(nameof(IsAtReferencePosition));
        public bool ResetPositionError(bool useEncoderValue, int position) => NoAnswer(nameof(ResetPositionError));
        public bool ResetAllSettings() => NoAnswer(nameof(ResetAllSettings));
        public bool StartTravelProfile() => NoAnswer(nameof(StartTravelProfile));
        public bool QuickStopTravelProfile() => NoAnswer(nameof(QuickStopTravelProfile));
        public bool SetSteps(int steps) => NoAnswer(nameof(SetSteps));
        public bool SetDirection(int direction) => NoAnswer(nameof(SetDirection));
        public bool SetDirectionReverse(bool reverse) => NoAnswer(nameof(SetDirectionReverse));
        public bool SetPositionType(int positionType) => NoAnswer(nameof(SetPositionType));
        public bool SetRampType(int rampType) => NoAnswer(nameof(SetRampType));
        public bool SetRamp(int ramp) => NoAnswer(nameof(SetRamp));
        public bool SetBrakeRamp(int ramp) => NoAnswer(nameof(SetBrakeRamp));
        public bool SetJerk(int jerk) => NoAnswer(nameof(SetJerk));
        public bool SetBrakeJerk(int jerk) => NoAnswer(nameof(SetBrakeJerk));
        public bool SetBreak(double pause) => NoAnswer(nameof(SetBreak));
        public bool SetStepMode(int stepMode) => NoAnswer(nameof(SetStepMode));
        public bool SetStartFrequency(int frequency) => NoAnswer(nameof(SetStartFrequency));
        public bool SetMaxFrequency(int frequency) => NoAnswer(nameof(SetMaxFrequency));
        public bool SetMaxFrequency2(int frequency) => NoAnswer(nameof(SetMaxFrequency2));
        public bool SetFeedConstNum(int numerator) => NoAnswer(nameof(SetFeedConstNum));
        public bool SetFeedConstDenum(int denominator) => NoAnswer(nameof(SetFeedConstDenum));
        public bool SetNextOperation(int operation) => NoAnswer(nameof(SetNextOperation));
        public bool SetRepeat(int repeat) => NoAnswer(nameof(SetRepeat));
        public bool SetLimitSwitchBehavior(int internalReference, int internalNormal, int externalReference, int externalNormal) =>
            NoAnswer(nameof(SetLimitSwitchBehavior));
        public bool SetInput1Selection(InputSelection selection) => NoAnswer(nameof(SetInput1Selection));
        public bool SetInput2Selection(InputSelection selection) => NoAnswer(nameof(SetInput2Selection));
        public bool SetInput3Selection(InputSelection selection) => NoAnswer(nameof(SetInput3Selection));
        public bool SetInput4Selection(InputSelection selection) => NoAnswer(nameof(SetInput4Selection));
        public bool SetInput5Selection(InputSelection selection) => NoAnswer(nameof(SetInput5Selection));
        public bool SetInput6Selection(InputSelection selection) => NoAnswer(nameof(SetInput6Selection));
    }
}
