/*
 * Runs an external Python script on numeric data and reads back a float array from what the script
 * prints. The ExecutePythonScript overloads write their input to a temporary text file. They pass
 * the script path and that file's path as the two arguments to the interpreter chosen by
 * GetPythonExecutable, parse the printed list, and then delete the file. WriteBands sets the line
 * layout for frame data. ExecutePythonScriptWithParamsInFile2 is a separate variant that reads
 * stdout and stderr synchronously and uses the interpreter string as given, falling back to
 * PythonRunName only when it is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class PythonHelper
    {
        /// <summary>
        /// Runs the script with the data file path as its second argument and returns the parsed
        /// output. A non-zero exit code raises an ExternalException instead, carrying the script's
        /// stderr text.
        /// </summary>
        public static float[] ExecutePythonScriptWithParamsInFile2(string interpreter, string scriptPath, string file)
        {
            var startInfo =
                new ProcessStartInfo
                {
                    FileName = string.IsNullOrEmpty(interpreter) ? PythonRunName : interpreter,
                    ArgumentList = { scriptPath, file },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
            using var process = new Process { StartInfo = startInfo };
            process.Start();
            // Stderr is read in the background and stdout to the end before waiting, so the child
            // cannot block on a full output pipe while this side waits for it to exit.
            var pythonError = process.StandardError.ReadToEndAsync();
            var pythonOutput = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // Stderr is read while the script runs, so the exception message holds whatever
                // the script wrote there.
                throw new ExternalException(pythonError.Result);
            }

            return ParsePythonOutput(pythonOutput);
        }

        /// <summary>
        /// Maps the interpreter setting to an executable. The literal value "Breeze python" selects
        /// an interpreter bundled in a python folder one level above the application's base
        /// directory. Any other non-empty value is used as given, and null or empty uses
        /// PythonRunName.
        /// </summary>
        public static string GetPythonExecutable(string interpreter)
        {
            var hasInterpreter = !string.IsNullOrEmpty(interpreter);

            if (hasInterpreter && interpreter == "Breeze python")
            {
                string pythonPath;
                // Looks for Scripts\python.exe on Windows and bin/python elsewhere, the layout a
                // Python virtual environment uses on each platform.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    pythonPath = Path.Combine(AppContext.BaseDirectory, "..", "python", "Scripts", "python.exe");
                }
                else
                {
                    pythonPath = Path.Combine(AppContext.BaseDirectory, "..", "python", "bin", "python");
                }
                // If the bundled interpreter is absent, the platform default command is used
                // rather than failing here.
                if (File.Exists(pythonPath))
                {
                    return pythonPath;
                }
                //Fallback
                return PythonRunName;
            }
            if (hasInterpreter)
            {
                return interpreter;
            }
            return PythonRunName;
        }

        /// <summary>
        /// Spaces are removed, a leading '[' and any trailing brackets and line breaks are trimmed,
        /// and the rest is split on commas. For example "[1.5, 2, 3]\r\n" becomes "1.5,2,3" and
        /// then three values, each converted by RtDataFormat.ToNumberFloat.
        /// </summary>
        private static float[] ParsePythonOutput(string pythonOutput)
        {
            return pythonOutput
                .Replace(" ", "")
                .TrimStart('[')
                .TrimEnd(new[] { '\n', '\r', ']' })
                .Split(',')
                .Select(RtDataFormat.ToNumberFloat).ToArray();
        }

        /// <summary>
        /// Both ExecutePythonScript overloads call this. Stdout is collected asynchronously line by
        /// line, while stderr is not redirected and goes to the parent process's own stream.
        /// </summary>
        public static float[] ExecutePythonScriptWithParamsInFile(string interpreter, string scriptPath, string file)
        {
            StringBuilder pythonOutput = new StringBuilder();
            string errorLine = null;

            Process process = new Process
            {
                StartInfo =
                {
                    FileName = GetPythonExecutable(interpreter),
                    ArgumentList = { scriptPath, file },

                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                },
            };
            // Lines are appended with no separator, so a list printed across several lines becomes
            // one string before parsing. Empty lines and the null that marks end of output are
            // skipped.
            process.OutputDataReceived += (sendingProcess, outLine) =>
            {
                if (!string.IsNullOrEmpty(outLine.Data))
                {
                    if (outLine.Data.StartsWith("Error"))
                    {
                        // Output starting with "Error" is recorded here and raised on the thread
                        // that called this method once the script has exited.
                        errorLine ??= outLine.Data;
                        return;
                    }

                    pythonOutput.Append(outLine.Data);
                }
            };

            process.Start();

            // Asynchronous reading can only begin after Start; from here the handler collects
            // output while the script runs.
            process.BeginOutputReadLine();

            // The parameterless WaitForExit also waits for redirected asynchronous output to reach
            // its end, so both errorLine and pythonOutput are complete when it returns.
            process.WaitForExit();
            var exitCode = process.ExitCode;
            process.Close();

            // An error line is checked before the exit code, so it is reported even when the
            // script exits with 0.
            if (errorLine != null)
            {
                throw new ExternalException(errorLine);
            }

            // A script that fails without an error line gives no result from what it printed.
            if (exitCode != 0)
            {
                throw new ExternalException($"Python script exited with code {exitCode}", exitCode);
            }

            // Parsing matches ParsePythonOutput, except that no newline trimming is needed because
            // line breaks were dropped while collecting; "[4, 5]" yields 4 and 5.
            return pythonOutput.ToString()
                .Replace(" ", "")
                .TrimStart('[')
                .TrimEnd(']')
                .Split(',')
                .Select(RtDataFormat.ToNumberFloat).ToArray();
        }

        /// <summary>
        /// Default interpreter command: the py launcher on Windows, python3 elsewhere.
        /// </summary>
        public static string PythonRunName => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "py" : "python3";


        /// <summary>
        /// Writes the values on one line, separated by ';', in invariant culture, so {1.5f, 2f}
        /// becomes "1.5;2" whatever the machine's locale. A null array gives null without starting
        /// the script.
        /// </summary>
        public static float[] ExecutePythonScript(string interpreter, string scriptPath, float[] values)
        {
            if (values == null)
            {
                return null;
            }

            // GetTempFileName creates an empty, uniquely named file; the finally block deletes it
            // after the script has exited, or if anything throws first.
            string txtFile = Path.GetTempFileName();
            try
            {
                using (FileStream fileStream = File.OpenWrite(txtFile))
                {
                    using (StreamWriter writer = new StreamWriter(fileStream))
                    {
                        writer.Write(string.Join(';',
                            values.Select(x => x.ToString(CultureInfo.InvariantCulture))));
                    }
                }

                return ExecutePythonScriptWithParamsInFile(interpreter, scriptPath, txtFile);
            }
            finally
            {
                File.Delete(txtFile);
            }
        }

        /// <summary>
        /// Writes one line per position. With baseArea, each pixel it covers is written, where y
        /// picks the frame from list and x the column; without it, every column of every frame is
        /// written in list order. A null list returns null.
        /// </summary>
        public static float[] ExecutePythonScript(string interpreter, string scriptPath, List<RtFrame> list,
            ISpatialObject baseArea)
        {
            if (list == null)
            {
                return null;
            }

            string txtFile = Path.GetTempFileName();
            try
            {
                using (FileStream fileStream = File.OpenWrite(txtFile))
                {
                    using (StreamWriter writer = new StreamWriter(fileStream))
                    {
                        if (baseArea != null)
                        {
                            // list[y] requires every y coordinate that baseArea visits to be a
                            // valid index into list.
                            baseArea.ForEveryPixel((x, y) => { WriteBands(writer, list[y], x); });
                        }
                        else
                        {
                            foreach (RtFrame rtFrame in list)
                            {
                                for (int x = 0; x < rtFrame.Columns.Value; x++)
                                {
                                    WriteBands(writer, rtFrame, x);
                                }
                            }
                        }
                    }
                }

                return ExecutePythonScriptWithParamsInFile(interpreter, scriptPath, txtFile);
            }
            finally
            {
                File.Delete(txtFile);
            }
        }

        /// <summary>
        /// Writes the row values of column x separated by ';' and then ends the line; a frame whose
        /// three rows hold 0.1, 0.2 and 0.3 gives "0.1;0.2;0.3".
        /// </summary>
        private static void WriteBands(StreamWriter writer, RtFrame frame, int x)
        {
            for (int y = 0; y < frame.Rows.Value; y++)
            {
                if (y > 0)
                {
                    writer.Write(";");
                }

                writer.Write(frame[y, x].ToString(CultureInfo.InvariantCulture));
            }

            writer.WriteLine("");
        }
    }
}
