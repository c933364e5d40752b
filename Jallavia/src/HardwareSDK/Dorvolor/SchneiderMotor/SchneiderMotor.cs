/*
 * Drives a tray motor over a serial line by sending text commands and starting programs stored on
 * the device, then waiting for the marker lines those programs print. Connect must run first,
 * because every other method uses the port it stores. ReprogramIfNeeded uploads the device
 * programs that the moves depend on. Before each move the code clears the error, writes speeds and
 * any per-move position variable, and converts the target from millimetres to negative step
 * counts. Position records the last requested location, not a value read back. Stop can be called
 * from another thread and ends pending waits through the shared _stopped flag and the port.
 */
using System;
using NLog;
using Jallavia.Breeze.Api.Util;
using Jallavia.HardwareSDK.Device.Devices.Serial;
using Jallavia.HardwareSDK.Device.Util;
using Jallavia.HardwareSDK.Device.Util.Time;

namespace Jallavia.HardwareSDK.Dorvolor.SchneiderMotor;

public class SchneiderMotor
{
    /// <summary>
    /// Thirty seconds is used for the focus and white-reference moves and for saving a program
    /// upload; homing gets ninety.
    /// </summary>
    public static readonly Seconds DefaultTimeout = new(30);
    public static readonly Seconds HomingTimeout = new(90);

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private SchneiderMotorPort? _serialPort;
    /// <summary>
    /// Set by Stop and cleared at the start of RunScan and RunDemo; the waits in those two methods
    /// end once it is true.
    /// </summary>
    private bool _stopped;

    public ComPort Connect(IBreezeProgress pManager, ComPort port)
    {
        // With auto detection the returned port is the one that answered, so callers learn its
        // real name. Otherwise the given port is opened without checking that a motor answers.
        if (port.IsAuto)
        {
            //Search around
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
    /// Tries each available port in turn and returns the first one whose DetectMotor succeeds. A
    /// port that does not answer is closed, a port that refuses access is skipped, and null means
    /// no port answered. Aborting through the progress manager throws.
    /// </summary>
    private static SchneiderMotorPort? AutoConnectToSerialPort(IBreezeProgress? pManager)
    {
        foreach (var port in ComPort.GetAvailablePorts())
        {
            if (pManager != null)
            {
                pManager.InfoText = $"Attempting to connect to port: {port} ...";
                if (pManager.IsAborted())
                {
                    throw new Exception();
                }
            }

            try
            {
                var serialPort = new SchneiderMotorPort(port);
                if (serialPort.DetectMotor())
                {
                    return serialPort;
                }

                serialPort.Close();
            }
            catch (UnauthorizedAccessException)
            {
                //Do nothing
            }
        }

        return null;
    }

    public void Disconnect()
    {
        if (_serialPort != null)
        {
            Stop();
            _serialPort.Close();
        }
    }

    /// <summary>
    /// Uses the device's version check, so the full upload happens only when that check fails;
    /// forceReprogram skips the check.
    /// </summary>
    public void ReprogramIfNeeded(IBreezeProgress pManager, int switchPolarity, int im, int acceleration, int motorRunCurrent,
        int motorHoldingCurrent, bool forceReprogram)
    {
        var program = new SchneiderMotorProgram(_serialPort);
        if (forceReprogram || !program.IsProgrammed())
        {
            program.ProgramDevice(pManager, switchPolarity, im, acceleration, motorRunCurrent, motorHoldingCurrent);
        }
    }

    /// <summary>
    /// Runs the length-finding program, waits up to a minute for its FINDLENGTH line, then reads PZ
    /// and converts steps back to millimetres; for example, a PZ of -500000 at 5000 steps/mm gives
    /// 100. Length stays 0 when the value read is not a number.
    /// </summary>
    public int FindLength(float maxSpeed, double trayStepsPerMillimeter)
    {
        var length = 0;
        ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
        _serialPort.SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program.FindLengdth, line => line.Contains("FINDLENGTH"), new Minutes(1),
            "Failed to find length, operation timed out");

        var pzValue = GetVariable("PZ");
        if (DataFormat.IsNumber(pzValue))
        {
            length = (int) Math.Abs(DataFormat.ToNumber(pzValue) / trayStepsPerMillimeter);
        }

        return length;
    }

    private string GetVariable(string variable)
    {
        // Throws TimeoutException if no line containing the requested "PR" text arrives within
        // five seconds.
        _serialPort.SendAndAwaitLineOrThrow("PR " + variable, line => line.Contains("PR " + variable), new Seconds(5), "Failed to get variable " + variable + ", operation timed out");

        return null;
    }

    public void PerformHoming(float maxSpeed, double trayStepsPerMillimeter)
    {
        ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
        _serialPort.SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program.Homing, line => line.Contains("HOMING"),
            HomingTimeout, "Failed to perform homing, operation timed out");
        // The homing program ends by setting P = 0 on the device, so the cached position is reset
        // to match.
        Position = 0f;
    }

    public void EnterFocusState(float maxSpeed, int focusLocation, double trayStepsPerMillimeter)
    {
        ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
        // Targets are sent as negative steps: a focusLocation of 20 at 5000 steps/mm writes
        // FO=-100000, which the focus program then moves to.
        _serialPort.SendCommand("FO=" + (int) (-focusLocation * trayStepsPerMillimeter));
        _serialPort.SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program.Focus, line => line.Contains("FOCUS"),
            DefaultTimeout, "Failed to move to focus, operation timed out");

        Position = focusLocation;
    }

    public void EnterWhiteRefState(float maxSpeed, int whiteRefLocation, double trayStepsPerMillimeter)
    {
        ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
        _serialPort.SendCommand("WH=" + (int) (-whiteRefLocation * trayStepsPerMillimeter));
        _serialPort.SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program.WhiteReference, line => line.Contains("WHITE"),
            DefaultTimeout, "Failed to move to white reference, operation timed out");
        Position = whiteRefLocation;
    }

    public void MoveToSamplePosition(float maxSpeed, int samplePosition, double trayStepsPerMillimeter, Time timeout)
    {
        ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
        _serialPort.SendCommand("SP=" + (int) (-samplePosition * trayStepsPerMillimeter));
        // Unlike the other moves, this one does not throw on timeout; the boolean result is
        // discarded and Position is assigned in either case.
        _serialPort.SendAwaitProgram(SchneiderMotorProgram.Program.SamplePositon, line => line.Contains("SAMPLE"), timeout);
        Position = samplePosition;
    }

    /// <summary>
    /// Writes the scan geometry into device variables, starts label F1 and reacts to the marker
    /// lines its subprograms print: P1 fires onScanStarted, P2 fires onScanFinished and PB ends the
    /// wait. For example, at 5000 steps/mm with start 50, length 100 and no end position:
    /// PA=-200000 (10 mm before the start), P1=-250000, P2=-750000, PB=-749999 and P3=-800000.
    /// </summary>
    public void RunScan(float movementSpeed, float maxSpeed, float cameraStartPosition, float scanLength,
        float desiredSpeed, double trayStepsPerMillimeter, Action onScanStarted, Action onScanFinished,
        Time timeout, float endPosition = -1f)
    {
        var speed = Math.Min(desiredSpeed, maxSpeed);
        const double calibrationOffset = 10.0;
        var moveStartPos = Math.Max(0.0, cameraStartPosition - calibrationOffset);
        // A start of exactly 0 is moved to 0.1 mm, so P1 becomes -500 steps at 5000 steps/mm
        // instead of 0.
        var scanStartPos = cameraStartPosition == 0
            ? cameraStartPosition + 0.1
            : cameraStartPosition;
        var startReel = -moveStartPos * trayStepsPerMillimeter;
        var scanStart = -scanStartPos * trayStepsPerMillimeter;
        var scanEnd = -(scanStartPos + scanLength) * trayStepsPerMillimeter;
        // With no end position, PB is one step short of P2 and the return target P3 lies
        // calibrationOffset beyond the scan end. When an end position is given at or past the scan
        // end, P3 equals PB.
        var finalReel = endPosition >= 0 ? -endPosition * trayStepsPerMillimeter : scanEnd + 1;
        var returnReel = finalReel > scanEnd ? -(scanStartPos + scanLength + calibrationOffset) * trayStepsPerMillimeter : finalReel;
        var moveMaxSpeed = movementSpeed * trayStepsPerMillimeter;
        var maximumSpeed = speed * trayStepsPerMillimeter;
        Logger.Debug(
            $"Scan start {scanStartPos}, length {scanLength}, end {endPosition}, speed {speed}, timeout {timeout}");
        _serialPort.SendCommand("PR ER");
        _serialPort.SendCommand($"PA={(int) startReel}", $"PB={(int) finalReel}", $"P1={(int) scanStart}",
            $"P2={(int) scanEnd}", $"P3={(int) returnReel}", $"V1={(int) moveMaxSpeed}",
            $"V2={(int) maximumSpeed}");

        var onScanStartedEventRecieved = false;
        var onScanFinishedEventRecieved = false;
        _stopped = false;

        _serialPort.SendAndAwaitLineOrThrow("EX F1", line =>
        {
            // A line containing '>' is rejected before the marker checks, so it can neither fire a
            // callback nor end the wait.
            if (line.Contains('>'))
            {
                return false;
            }

            // Each callback fires at most once even if its marker repeats. Returning _stopped lets
            // any later line end the wait after Stop, and the port's own Stop also releases it
            // directly.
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

            return _stopped;
        }, timeout, "Failed to perform scan, operation timed out (" + timeout.Compact() + ")");
        // Position takes endPosition, which is -1 when no end position was given.
        Position = endPosition;
    }

    /// <summary>
    /// Starts the looping demo program and blocks with no time limit until Stop sets _stopped.
    /// onScanStarted runs just before the program starts and onScanFinished after the stop.
    /// </summary>
    public void RunDemo(float movementSpeed, float maxSpeed, float cameraStartPosition, float scanLength,
        float desiredSpeed, double trayStepsPerMillimeter, Action onScanStarted, Action onScanFinished,
        float endPosition = -1f)
    {
        var speed = Math.Min(desiredSpeed, maxSpeed);

        const int calibrationOffset = 10;
        // Here the offset is added instead of subtracted, so start 50 at 5000 steps/mm gives
        // PA=-300000. With no end position and length 100, P3 is the scan end, -750000.
        var startPos = -Math.Max(0f, cameraStartPosition + calibrationOffset) * trayStepsPerMillimeter;
        var scanEnd = -(cameraStartPosition + scanLength) * trayStepsPerMillimeter;
        var finalReel = endPosition >= 0 ? -endPosition * trayStepsPerMillimeter : scanEnd + 1;
        var returnReel = finalReel > scanEnd
            ? -(cameraStartPosition + scanLength) * trayStepsPerMillimeter
            : finalReel;
        var moveMaxSpeed = movementSpeed * trayStepsPerMillimeter;
        var maximumSpeed = speed * trayStepsPerMillimeter;
        _serialPort.SendCommand("PR ER");

        _serialPort.SendCommand($"PA={(int) startPos}", $"P3={(int) returnReel}", $"V1={(int) moveMaxSpeed}",
            $"V2={(int) maximumSpeed}");

        _stopped = false;
        onScanStarted();
        _serialPort.SendCommand("EX DM");

        ThreadUtil.AwaitOrThrow(() => _stopped, Time.Forever, "");
        onScanFinished();
        Position = endPosition;
    }

    public float Position { get; set; }

    /// <summary>
    /// Meant to interrupt a move from another thread. It sends PR ER and the escape character,
    /// releases every pending line wait on the port, then sets _stopped for RunScan and RunDemo.
    /// </summary>
    public void Stop()
    {
        _serialPort.SendCommand("PR ER");
        _serialPort.SendCommand("\x1b");
        _serialPort.Stop();
        _stopped = true;
    }

    /// <summary>
    /// V4 gets maxSpeed in steps and V5 one fiftieth of that; for example, 10 at 5000 steps/mm
    /// gives V4=50000 and V5=1000. The focus, white-reference and sample-position programs read
    /// these as VM and VI.
    /// </summary>
    private void ClearErrorAndSetSpeed(float maxSpeed, double trayStepsPerMillimeter)
    {
        _serialPort.SendCommand("PR ER");
        _serialPort.SendCommand($"V4={(int) (maxSpeed * trayStepsPerMillimeter)}");
        _serialPort.SendCommand($"V5={(int) (maxSpeed * trayStepsPerMillimeter / 50)}");
    }

    public SchneiderMotorPort GetSerialPort()
    {
        return _serialPort;
    }
}
