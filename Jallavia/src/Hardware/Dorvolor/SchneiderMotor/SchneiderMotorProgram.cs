using System.Collections.Generic;
using System.Text.RegularExpressions;
using NLog;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Dorvolor.SchneiderMotor
{
    /// <summary>
    /// Contains and controls the motor program.
    /// Can check if the device is currently programmed and then program the device.
    /// </summary>
    public class SchneiderMotorProgram
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Will check if the program version is the same as the version we expect, 
        /// other wise the program will be overwritten
        /// </summary>
        private static readonly string expectedProgramVersion = "5";
        private readonly Regex versionRegex;
        /// <summary>
        /// The result is cached after the first query, so later calls on the same object do not ask
        /// the device again.
        /// </summary>
        private bool? programmed;
        private readonly SchneiderMotorPort serialPort;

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

        public SchneiderMotorProgram(SchneiderMotorPort serialPort)
        {
            // Takes only the first digit after the label, so a version number must stay a single
            // digit to match.
            versionRegex = new Regex("Jallavia version:.{1,3}(?<Version>\\d)", RegexOptions.Compiled);
            this.serialPort = serialPort;
        }

        //Controller Settings:
        //DESCRIPTION MODE DEFAULT VALUE INSTRUMENT COMMAND
        //Hold Current RC IH RC 
        //Run Current RUN Current GN Run no bigger GN + RC than 618
        //Acceleration A IA A 
        //Deceleration D ID D 
        //Sine Amplitude SA ISA SA (MS Micro steps less or equal to 4)
        //[SA= - (SS + GN + OG)] of you use negative acceleration
        //Microstep Resolution MS 8 IMS MS 8 sets 1048576 u steps/rotation

        //Sola: 123739.36 usteps per degree => (123739.36 usteps * 360)/15708 = 2835.02336534 usteps/mm
        //Motor: 19353600 steps per rotation
        /// <summary>
        /// Checks if the motor is programmed
        /// </summary>
        /// <returns></returns>
        public bool IsProgrammed()
        {
            if (!programmed.HasValue)
            {
                // Clears any pending error first, so the version query gets a plain answer.
                serialPort.SendCommand("PR ER");
                programmed = serialPort.SendAndAwaitLine(
                    "PR \"Jallavia version: \"UM",
                    line =>
                    {
                        var match = versionRegex.Match(line);

                        return match.Success && string.Equals(match.Groups["Version"].Value, expectedProgramVersion);
                    },
                    new Seconds(5));
            }

            return programmed.Value;
        }

        /// <summary>
        /// Programs the motor, and waits for it to complete
        /// </summary>
        /// <param name="pManager">the progress manager</param>
        /// <param name="switchPolarity">polarity to open at, -1 or 1 is valid</param>
        /// <param name="im">distance between highest endpoint position and lower endpoint position, hardcoded to 60000000 </param>
        /// <param name="acceleration">The acceleration of the motor, 200000 is the default setting for dorvolor.
        /// We've used 30000 and it has worked fine without any synchro issues</param>
        /// <param name="motorRunCurrent">The current the motor use when running, this is a value between 0 and 100.
        /// 50 is hardcoded value that shouldP be used unless some other value is wanted</param>
        /// <param name="motorHoldingCurrent">The current the motor uses to hold current position, this should P be set to 40
        /// this is to prevent the overheating of the motor.
        /// You can set higher values to achieve a higher torque, but you need to wait until
        /// the motor cools down after it done performing an action.
        /// Setting this higher than the current controller can provide will simply result in motor error. </param>
        public void ProgramDevice(IBreezeProgress pManager, int switchPolarity, int im, int acceleration,
            int motorRunCurrent, int motorHoldingCurrent)
        {
            // FD comes first and wipes the stored programs; the variables and programs are then
            // sent one line at a time.
            var programs = new List<string>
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
            pManager.SetMaximumAndReset(programs.Count);
            foreach (var prog in programs)
            {
                foreach (var singleLine in prog.Split(";"))
                {
                    if (pManager.IsAborted())
                    {
                        // Stopping part way leaves the device cleared and half programmed, and
                        // nothing is saved.
                        return;
                    }
                    Logger.Trace(singleLine);
                    serialPort.SendCommand(singleLine);
                    // The pauses give the controller time to take in each line and each program.
                    ThreadUtil.Sleep(100);
                }
                ThreadUtil.Sleep(1000);
                pManager.IncStep(1);
            }


            Logger.Debug("Saving programming");
            // S stores the uploaded programs on the device.
            serialPort.SendAndAwaitLineOrThrow(
                "S",
                l => l.Contains("S"),
                SchneiderMotor.DefaultTimeout,
                "Command timed out");
            pManager.SetIndeterminate(true);
        }

        /// <summary>
        /// Setups the variables for the motor to use
        /// </summary>
        /// <param name="switchPolarity">polarity to open at, -1 or 1 is valid</param>
        /// <param name="im">distance between highest endpoint position and lower endpoint position, hardcoded to 60000000 </param>
        /// <param name="acceleration">The acceleration of the motor, 200000 is the default setting for dorvolor.
        /// We've used 30000 and it has worked fine without any synchro issues</param>
        /// <param name="motorRunCurrent">The current the motor use when running, this is a value between 0 and 100.
        /// 50 is hardcoded value that should P be used unless some other value is wanted</param>
        /// <param name="motorHoldingCurrent">The current the motor uses to hold current position, this should P be set to 40
        /// this is to prevent the overheating of the motor.
        /// You can set higher values to achieve a higher torque, but you need to wait until
        /// the motor cools down after it done performing an action.
        /// Setting this higher than the current controller can provide will simply result in motor error. </param>
        /// <returns>A program string</returns>
        private string SetupVariables(int switchPolarity, int im, int acceleration, int motorRunCurrent,
            int motorHoldingCurrent)
        {
            // RC and HC are set twice: first to fixed values, then to the values passed in.
            return "RC = 80;" +
                   "HC = 100;" +
                   $"A = {acceleration};" +
                   $"D = {acceleration};" +
                   "MS = 256;" +
                   $"RC = {motorRunCurrent};" +
                   $"HC = {motorHoldingCurrent};" +
                   $"S1 = 2, {switchPolarity};" +
                   $"S2 = 3, {switchPolarity};" +
                   "LM = 5;" +
                   $"VA UM = {expectedProgramVersion};" +
                   "VA V1 = 200000;" +
                   "VA V2 = 150000;" +
                   "VA V3 = 100000;" +
                   "VA V4 = 30000;" +
                   "VA V5 = 15000;" +
                   $"VA IM = {im};" +
                   "VA PA = -200000;" +
                   "VA P1 = -400000;" +
                   "VA P2 = -500000;" +
                   "VA P3 = -600000;" +
                   "VA P4 = -700000;" +
                   "VA PB = -900000;" +
                   "VA PX = -900000;" +
                   "VA PZ = 0;" +
                   "VA FO = 0;" +
                   "VA SP = 0;" +
                   "VA WH = 0";
        }

        /// <summary>
        /// Program to find the length of the tray
        /// </summary>
        /// <returns>A program string</returns>
        private string ProgramFindLength()
        {
            //I don't want to use A or D, so I'm Using V1 instead. V1 is accSpeed
            //Sensor smarter. This is changed to LM = 5 because larger rod gave 0 0 at 0.5m/s. 
            //So but:LM = 5, GOTO: LM
            return Pg(Program.FindLengdth) +
                   //Get the length
                   "LB SI;" +
                   //Set the movement to find the speed
                   "VM = V3;" +
                   //To reduce the risk of wobbling sensors
                   "VI = V3 / 50;" +
                   //Reset the position
                   "P = 0;" +
                   "SL - V3 * IM;" +
                   "H;" +
                   //To avoid the wobbls
                   "MR 10000 * IM;" +
                   "H;" +
                   "PR \"at home\";" +
                   //Reset the position, at 0 0 we are at the end of the rod.
                   "P = 0;" +
                   "LM = 5;" +
                   "SL V3 * IM;" +
                   "H;" +
                   "MR - 10000 * IM;" +
                   "H;" +
                   "PZ = P;" +
                   //return the acceleration to the defult value
                   "LM = 1;" +
                   "VM = V1;" +
                   //reset to startposition
                   "MA 0;" +
                   "H;" +
                   "DI = 1;" +
                   "S;" +
                   "PR \"FINDLENGTH\";" +
                   "E;" +
                   "PG";
        }

        /// <summary>
        /// Performs homing, a PG 300, EXE 300, will be sent if this method call successful
        /// </summary>
        /// <returns>A program string</returns>
        private string ProgramHoming()
        {
            //Find our way to 0 0
            return Pg(Program.Homing) +
                   //Get the length
                   "LB SU;" +
                   //To reduce the risk of motor errors
                   "VM = V3;" +
                   //Make ABSOLUTE Distance Move negative number towards home
                   "P = 0;" +
                   //Start moving
                   "SL -V3 * IM;" +
                   "H;" +
                   //To avoid the wobbls
                   "MR 10000 * IM;" +
                   "H;" +
                   //Store the position
                   "P = 0;" +
                   "PR \"HOMING\";" +
                   "E;" +
                   "PG";
        }

        /// <summary>
        /// Performs the scan, this will find the platen then the platen will extend its scope by IEC 
        /// and then change speed to the scan speed.
        /// </summary>
        /// <returns>A program string</returns>
        private string ProgramScan()
        {
            // "PA is a postion outside the limit switch.
            // "P1 is the start scanning Position
            // "P2 is the ende of the entire scanm so  finish scaning sppeed should stop before P1 Position
            //This place is common between the different cameras Distibuters and should be changed accordingly 
            return Pg(Program.Scan) +
                   "LB F1;" +
                   //Avoid motor errors
                   "VI = V1 / 50;" +
                   //Acceleration
                   "VM = V1;" +
                   //Go outside the metal support position
                   "MA PA;" +
                   "H;" +
                   "VM = V2;" +
                   "TP = P1, G1;" +
                   "TE = 2;" +
                   //Go to P3 with a acceleration and retain the speed to avoid issuses with syncro garentee no shuddering.
                   "MA P3;" +
                   "E;" +
                   "PG";
        }

        private string ProgramScanG1()
        {
            return Pg(Program.G1) +
                "LB G1;" +
                "PR \"P1\";" +
                    //needs to catch up
                $"TP = P2, G2;" +
                "TE = 2;" +
                "E;" +
                "PG";
        }
        private string ProgramScanG2()
        {
            return Pg(Program.G2) +
                "LB G2;" +
                "PR \"P2\";" +
                //Slow down for the Finish position,and reset
                "VM = V1;" +

                "H;" +
                "MA PB;" +
                "H;" +
                "PR \"PB\";" +
                "E;" +
                "PG";
        }

        private string ProgramWhiteReference()
        {
            return Pg(Program.WhiteReference) +
                   //Make a move at V4 and avoid the wobbls at I = V5
                   "VM=V4;" +
                   "VI=V5;" +
                   "MA WH;" +
                   "H;" +
                   "PR \"WHITE\";" +
                   "E;" +
                   "PG";
        }

        private string ProgramFocus()
        {
            return Pg(Program.Focus) +
                "VM=V4;" +
                "VI=V5;" +
                "MA FO;" +
                "H;" +
                "PR \"FOCUS\";" +
                "E;" +
                "PG";
        }

        private string ProgramSamplePosition()
        {
            return Pg(Program.SamplePositon) +
                "VM=V4;" +
                "VI=V5;" +
                "MA SP;" +
                "H;" +
                "PR \"SAMPLE\";" +
                "E;" +
                "PG";
        }

        private string ProgramDemoMode()
        {
            return Pg(Program.DemoMode) +
                //Avoid motor errors
                "LB DM;" +
                "VI = V1 / 50;" +
                //Acceleration
                "VM = V1;" +
                //Go outside the metal support position
                "MA PA;" +
                "H;" +
                "VM = V2;" +
                "LB aa;" +
                "MA P3;" +
                "H;" +
                "MA PA;" +
                "H;" +
                "BR aa;" +
                "E;" +
                "PG";
        }

        /// <summary>
        /// Each program's label number is the same as its enum value, and Exe runs it by that
        /// number.
        /// </summary>
        public static string Pg(Program line)
        {
            return "PG " + (int)line + ";";
        }

        public static string Exe(Program line)
        {
            return "EX " + (int)line;
        }
    }
}
