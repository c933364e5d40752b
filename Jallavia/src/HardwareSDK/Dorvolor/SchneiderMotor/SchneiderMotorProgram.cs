/*
 * Builds and uploads the text programs the motor runs, and checks whether the stored set matches
 * the expected version. Each program is one ';'-separated string that starts with PG and its
 * number, ends with PG, and prints a marker line that SchneiderMotor waits for. ProgramDevice
 * sends every command and then saves with S. The version written into UM is the value IsProgrammed
 * later reads back.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NLog;
using Jallavia.HardwareSDK.Device.Util;
using Jallavia.HardwareSDK.Device.Util.Time;

namespace Jallavia.HardwareSDK.Dorvolor.SchneiderMotor;

public class SchneiderMotorProgram
{
    /// <summary>
    /// These numbers are the program addresses used by PG when uploading and by EX when starting.
    /// Scan and DemoMode are started through their labels F1 and DM instead.
    /// </summary>
    public enum Program
    {
        FindLengdth = 100,
        Homing = 300,
        Scan = 500,
        G1 = 560,
        G2 = 600,
        WhiteReference = 700,
        Focus = 750,
        SamplePositon = 800,
        DemoMode = 900
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly Regex versionRegex;

    private static readonly string expectedProgramVersion = "5";

    /// <summary>
    /// Cached result of the version check, so each instance queries the device at most once.
    /// </summary>
    private bool? programmed;
    private readonly SchneiderMotorPort serialPort;

    public SchneiderMotorProgram(SchneiderMotorPort serialPort)
    {
        versionRegex =
            new Regex("Jallavia version:.{1,3}(?<Version>\\d)", RegexOptions.Compiled);
        this.serialPort = serialPort;
    }

    /// <summary>
    /// Asks the device to print the version text followed by UM, then waits five seconds for a line
    /// whose single digit after the label equals expectedProgramVersion; for example, "Jallavia
    /// version: 5" matches. If no matching line arrives in time, false is cached.
    /// </summary>
    public bool IsProgrammed()
    {
        if (!programmed.HasValue)
        {
            serialPort.SendCommand("PR ER");
            programmed = serialPort.SendAndAwaitLine("PR \"Jallavia version: \"UM", line =>
            {
                Match match = versionRegex.Match(line);
                return match.Success && string.Equals(match.Groups["Version"].Value,
                    expectedProgramVersion);
            }, new Seconds(5));
        }

        return programmed.Value;
    }

    /// <summary>
    /// Rows are split on ';' and sent one command at a time with 100 ms pauses, plus one second
    /// after each row, and progress advances once per row (11 steps). An abort returns before S is
    /// sent.
    /// </summary>
    public void ProgramDevice(IBreezeProgress pManager, int switchPolarity, int im, int acceleration, int motorRunCurrent, int motorHoldingCurrent)
    {
        List<string> lines = new()
        {
            "FD",
            SetupVariables(switchPolarity, im, acceleration, motorRunCurrent, motorHoldingCurrent),
            ProgramFindLength(),
            ProgramHoming(),
            ProgramScan(),
            ProgramScanG1(),
            ProgramScanG2(),
            ProgramWhiteReference(),
            ProgramFocus(),
            ProgramSamplePosition(),
            ProgramDemoMode()
        };

        pManager.InfoText = "Programming motor";
        pManager.SetMaximumAndReset(lines.Count);
        foreach (var row in lines)
        {
            foreach (var line in row.Split(";"))
            {
                if (pManager.IsAborted())
                {
                    return;
                }

                Logger.Trace(line);
                serialPort.SendCommand(line);
                ThreadUtil.Sleep(100);
            }

            ThreadUtil.Sleep(1000);
            pManager.IncStep();
        }

        Logger.Debug("Saving programming");
        serialPort.SendAndAwaitLineOrThrow("S", l => l.Contains("S"), SchneiderMotor.DefaultTimeout, "Command timed out");

        pManager.SetIndeterminate(true);
    }

    private string SetupVariables(int switchPolarity, int im, int acceleration, int motorRunCurrent, int motorHoldingCurrent)
    {
        // Declares the variables that the programs and the host use: speeds V1–V5, positions PA to
        // PB, PX, PZ, FO, SP and WH, the IM factor, and UM set to expectedProgramVersion for the
        // version check. The host overwrites positions and speeds before each move.
        return "RC = 80;HC = 100;A = " + acceleration + ";" +
               "D = " + acceleration + ";MS = 256;RC = " + motorRunCurrent + ";HC = " + motorHoldingCurrent + ";" +
               "S1 = 2, " + switchPolarity + ";S2 = 3, " + switchPolarity + ";LM = 5;VA UM = " +
               expectedProgramVersion + ";VA V1 = 200000;VA V2 = 150000;" +
               "VA V3 = 100000;VA V4 = 30000;VA V5 = 15000;VA IM = " + im +
               ";VA PA = -200000;VA P1 = -400000;VA P2 = -500000;VA P3 = -600000;VA P4 = -700000;VA PB = -900000;" +
               "VA PX = -900000;VA PZ = 0;VA FO = 0;VA SP = 0;VA WH = 0";
    }

    private string ProgramFindLength()
    {
        return Pg(Program.FindLengdth) + "LB SI;VM = V3;VI = V3 / 50;" +
               "P = 0;SL - V3 * IM;H;MR 10000 * IM;H;PR \"at home\";P = 0;LM = 5;SL V3 * IM;H;" +
               "MR - 10000 * IM;H;PZ = P;LM = 1;VM = V1;MA 0;H;DI = 1;S;PR \"FINDLENGTH\";E;PG";
    }

    private string ProgramHoming()
    {
        return Pg(Program.Homing) + "LB SU;VM = V3;P = 0;SL -V3 * IM;H;MR 10000 * IM;H;" + "P = 0;PR \"HOMING\";E;PG";
    }

    private string ProgramScan()
    {
        // Label F1, started by RunScan. G1 and G2 below print the "P1", "P2" and "PB" lines that
        // RunScan reacts to.
        return Pg(Program.Scan) + "LB F1;VI = V1 / 50;VM = V1;MA PA;H;VM = V2;TP = P1, G1;TE = 2;MA P3;E;PG";
    }

    private string ProgramScanG1()
    {
        return Pg(Program.G1) + "LB G1;PR \"P1\";TP = P2, G2;TE = 2;E;PG";
    }

    private string ProgramScanG2()
    {
        return Pg(Program.G2) + "LB G2;PR \"P2\";VM = V1;H;MA PB;H;PR \"PB\";E;PG";
    }

    private string ProgramWhiteReference()
    {
        // WH, FO and SP are written by the host just before these programs run, and VM and VI come
        // from the V4 and V5 values set by ClearErrorAndSetSpeed.
        return Pg(Program.WhiteReference) + "VM=V4;VI=V5;MA WH;H;PR \"WHITE\";E;PG";
    }

    private string ProgramFocus()
    {
        return Pg(Program.Focus) + "VM=V4;VI=V5;MA FO;H;PR \"FOCUS\";E;PG";
    }

    private string ProgramSamplePosition()
    {
        return Pg(Program.SamplePositon) + "VM=V4;VI=V5;MA SP;H;PR \"SAMPLE\";E;PG";
    }

    private string ProgramDemoMode()
    {
        // Branches back to label aa after each PA–P3 round trip, so the demo keeps running until
        // it is stopped.
        return Pg(Program.DemoMode) + "LB DM;VI = V1 / 50;VM = V1;MA PA;H;VM = V2;LB aa;MA P3;H;MA PA;H;BR aa;E;PG";
    }

    /// <summary>
    /// For example, Pg(Program.Homing) gives "PG 300;" and Exe(Program.Homing) gives "EX 300".
    /// </summary>
    public static string Pg(Program line)
    {
        return "PG " + (int) line + ";";
    }

    public static string Exe(Program line)
    {
        return "EX " + (int) line;
    }
}
