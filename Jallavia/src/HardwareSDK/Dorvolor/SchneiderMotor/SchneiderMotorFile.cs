/*
 * Loads a text motor program file onto a device through a SchneiderMotorPort. Leading lines of the
 * file are variable assignments, and each blank line opens a new program block. LoadProgram parses
 * both, asks the device for its current variable names through GetDefaultVariables and
 * SendAndAwaitOutput, then sends the assignments and every program line as commands while
 * advancing the IBreezeProgress. SaveProgram only sets the progress text.
 */
using NLog;
using Jallavia.HardwareSDK.Device.Util;
using Jallavia.HardwareSDK.Device.Util.Time;

namespace Jallavia.HardwareSDK.Dorvolor.SchneiderMotor;

public class SchneiderMotorFile
{
    /// <summary>
    /// Every command in this class goes out through this one port.
    /// </summary>
    private readonly SchneiderMotorPort serialPort;

    public SchneiderMotorFile (SchneiderMotorPort serialPort)
    {
        this.serialPort = serialPort;
    }

    public void SaveProgram (IBreezeProgress pManager, string file)
    {
        pManager.InfoText = "Saving motor program";
    }

    /// <summary>
    /// Sends "PR ER" first, then sends the command and collects the reply lines that are neither
    /// the echoed command nor the "&gt;" prompt; empty lines are kept.
    /// </summary>
    private List<string> SendAndAwaitOutput(string command)
    {
        var output = new List<string>();
        serialPort.SendCommand("PR ER");
        // The callback always returns true, so the first reply received is the one parsed; the
        // two-minute limit and message apply only when no reply arrives.
        serialPort.SendAndAwaitLineOrThrow(command, result =>
        {
            var lines = result.Split("\n");
            foreach (var line in lines)
            {
                var str = line.Replace("\r", "").Replace("\n", "").Trim();
                if (str.Equals(command) || str.Equals(">"))
                {
                }
                else
                {
                    output.Add(str);
                }
            }
            return true;
        }, new Minutes(2), "Failed to get output, operation timed out");
        return output; 
    }
    
    //importera program
    public void LoadProgram (IBreezeProgress pManager, string file)
    {
        pManager.InfoText = "Loading motor program";

        var lines = File.ReadAllLines(file);

        var rows = new List<Variable>();
        var programs = new List<Program>();
        Program? program = null;
        var maxSteps = 0;
        
        //parse file
        foreach (var t in lines)
        {
            // The first blank line ends the variable section, and every later blank line starts
            // another block, so "A = 1", "", "X", "", "Y" gives one variable and two one-line
            // programs.
            if (t.Equals(""))
            {
                programs.Add(program = new Program());
                continue;
            }
            if (program == null)
            {
                rows.Add(Variable.SplitVariable(t));
            }
            else
            {
                program.Add(t);
            }

            // Counts every non-blank line, variables and program lines alike, as the progress
            // maximum.
            maxSteps++;
        }
        
        pManager.SetMaximumAndReset(maxSteps);
        serialPort.SendCommand("PR ER");
        serialPort.SendCommand("FD");
        // The one-second pause comes after "FD" and before the device is queried for its variable
        // names.
        ThreadUtil.Sleep(1000);
        var variables = GetDefaultVariables();
        foreach (var variable in rows)
        {
            // A variable the device already lists is sent as a plain assignment; an unknown one is
            // sent with the "VA" prefix only when marked global, otherwise dropped.
            var exist = variables.Contains(variable.key);
            if (!exist && !variable.IsGlobal())
            {
                continue;
            }
            var str = variable.ToString(exist);
            Console.WriteLine(str);
            serialPort.SendCommand(str);
            pManager.IncStep(1);
        }

        foreach (var p in programs)
        {
            // Blocks left empty, such as one from two blank lines in a row, send nothing, not even
            // "PG".
            if (p.lines.Count == 0)
            {
                continue;
            }

            Console.WriteLine("");
            ThreadUtil.Sleep(1000);
            foreach (var line in p.lines)
            {
                Console.WriteLine(line);
                serialPort.SendCommand(line);
                pManager.IncStep(1);
            }

            // "PG" is sent once after all lines of each non-empty block.
            serialPort.SendCommand("PG");
            Console.WriteLine("PG");
        }
    }

    private List<string> GetDefaultVariables()
    {
        var variables = new List<string>();
        var lines = SendAndAwaitOutput("PR AL");
        foreach (var line in lines)
        {
            if (line.Length <= 0)
            {
                continue;
            }
            var split = line.Split("=");
            // Keeps only the trimmed text before the first "=", so "VM = 100" adds "VM"; a line
            // without "=" is added whole.
            variables.Add(split[0].Trim());
        }

        return variables;
    }

    public static string GetMotorProgramFile()
    {
        return "";
    }

    public static string GetMotorProgramFolder()
    {
        return "";
    }
    
    private class Variable
    {
        public string key;
        public string value;
        private readonly bool global;

        public Variable(string key, string value, bool global)
        {
            this.key = key;
            this.value = value;
            this.global = global;
        }
        
        /// <summary>
        /// With true this gives "key = value"; with false it adds the "VA " prefix.
        /// </summary>
        public string ToString(bool variableExist)
        {
            if (variableExist)
            {
                return key + " = " + value;
            }
            return "VA " + key + " = " + value;
        }

        public bool IsGlobal ()
        {
            return global;
        }
        
        public override string ToString()
        {
            return key + " = " + value;
        }

        /// <summary>
        /// "A = G 5" gives key "A", value "5" and global; "B = 10" gives key "B", value "10", not
        /// global.
        /// </summary>
        public static Variable SplitVariable(string line)
        {
            var split = line.Split("=");
            var key = split[0].Trim();
            var value = ((split.Length > 1) ? split[1] : "").Trim();
            var split1 = value.Split(" ");
            var global = (split1.Length > 0 && split1[0].Equals("G"));
            if (global)
            {
                return new Variable(key, split1[1], true);
            }
            
            return new Variable(key, value, false);
        }
    }

    /// <summary>
    /// Holds the raw lines of one block between blank lines, in file order.
    /// </summary>
    private class Program
    {
        public List<string> lines = new();
        
        public void Add(string line)
        {
            lines.Add(line);
        }

        public override string ToString()
        {
            return lines.ToString()!;
        }
    }
}
