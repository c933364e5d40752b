/*
 * Wraps a 9600-baud serial port and turns the incoming byte stream into complete lines, which are
 * handed to every registered wait. Sending holds a lock and blocks until at least one complete
 * line arrives, which is taken as the command echo. A wait registers an AwaitLineCallbackWrapper,
 * sends its command, then blocks on the wrapper's event until the callback accepts a line, Stop
 * releases it or the timeout passes. Lines are dispatched from the DataReceived handler on the
 * port's event thread, so the wait list is synchronized and copied before each dispatch.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using NLog;
using Jallavia.HardwareSDK.Device.Devices.Serial;
using Jallavia.HardwareSDK.Device.Util.Time;
using Time = Jallavia.HardwareSDK.Device.Util.Time.Time;

namespace Jallavia.HardwareSDK.Dorvolor.SchneiderMotor;
public class SchneiderMotorPort
{
    /// <summary>
    /// One pending wait. Its callback inspects each received line, and once the callback returns
    /// true the event is set and later lines are ignored. Identity is the Guid, so Remove finds
    /// this exact registration.
    /// </summary>
    public class AwaitLineCallbackWrapper
    {
        public ManualResetEvent ManualResetEvent;
        private readonly Func<string, bool> callback;
        public readonly Guid Id;

        public AwaitLineCallbackWrapper(Func<string, bool> callback)
        {
            ManualResetEvent = new ManualResetEvent(false);
            Id = Guid.NewGuid();
            this.callback = callback;
        }

        public void HandleMessage(string line)
        {
            if (ManualResetEvent.WaitOne(0))
            {
                return;
            }

            if (callback.Invoke(line))
            {
                ManualResetEvent.Set();
            }
        }

        /// <summary>
        /// Setting the event makes the waiting SendAndAwaitLine return true, the same result as a
        /// matched line.
        /// </summary>
        public void Stop()
        {
            ManualResetEvent.Set();
        }

        public override bool Equals(object? obj)
        {
            return obj is AwaitLineCallbackWrapper wrapper && Id.Equals(wrapper.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }

    private readonly SerialPort serialPort;
    private readonly ComPort comPort;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly AutoResetEvent resetEvent;
    private readonly StringBuilder dataRecivedBuffer;
    private readonly char endOfInputChar = '\n';
    private readonly char commandEnd = '\r';
    private readonly SynchronizedCollection<AwaitLineCallbackWrapper> awaitLineCallbackList = new();

    public SchneiderMotorPort(ComPort comPort)
    {
        // The handler is attached before opening, and both buffers are cleared after opening so
        // earlier bytes are not read as replies.
        serialPort = new SerialPort(comPort.Name, 9600, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 500,
            WriteTimeout = 500,
            NewLine = char.ToString(endOfInputChar),
            Encoding = Encoding.ASCII
        };
        serialPort.DataReceived += SerialEvent;

        if (!serialPort.IsOpen)
        {
            serialPort.Open();
        }

        resetEvent = new AutoResetEvent(false);
        dataRecivedBuffer = new StringBuilder();
        serialPort.DiscardInBuffer();
        serialPort.DiscardOutBuffer();
        this.comPort = comPort;
        Logger.Debug("Connecting to port: " + comPort.Name);
    }


    public bool DetectMotor()
    {
        try
        {
            // Any complete line within five seconds counts as a motor. A write timeout thrown by
            // the port also counts as no motor.
            return SendAndAwaitLine("PR ER", line => true, new Seconds(5));
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads whatever bytes are available, appends them to the buffer and dispatches only complete
    /// lines; for example, receiving "ab\ncd" dispatches "ab" and keeps "cd" until a later chunk
    /// brings its newline. Exceptions are logged, not rethrown.
    /// </summary>
    public void SerialEvent(object sender, SerialDataReceivedEventArgs e)
    {
        SerialPort port = (SerialPort) sender;

        var bytesToRead = port?.BytesToRead;

        if (bytesToRead is null or <= 0)
        {
            return;
        }

        try
        {
            var buffer = new byte[bytesToRead.Value];
            port.Read(buffer, 0, buffer.Length);
            dataRecivedBuffer.Append(Encoding.ASCII.GetString(buffer));
            var response = dataRecivedBuffer.ToString();
            if (response.Contains(endOfInputChar))
            {
                var lastNewlineIndex = response.LastIndexOf(endOfInputChar);
                // Removal keeps only the unterminated text after the last newline; it stays in the
                // buffer until the next chunk completes it.
                dataRecivedBuffer.Remove(0, lastNewlineIndex + 1);
                // Empty entries are dropped, so consecutive newlines produce no empty lines.
                var splitMessages = response.Substring(0, lastNewlineIndex).Split(endOfInputChar, StringSplitOptions.RemoveEmptyEntries);
                foreach (var responseLine in splitMessages)
                {
                    Logger.Trace("Read line: " + responseLine);
                    foreach (var callback in SnapshotCallbacks())
                    {
                        callback.HandleMessage(responseLine);
                    }
                }

                // Set once per chunk that completed a line, after dispatch; SendCommand treats
                // this signal as the echo.
                resetEvent.Set();
            }
        }
        catch (Exception exception)
        {
            Logger.Warn(exception);
        }
    }

    internal ComPort GetPort()
    {
        return comPort;
    }

    /// <summary>
    /// Copying under SyncRoot lets waits be added or removed while lines are being dispatched.
    /// </summary>
    private AwaitLineCallbackWrapper[] SnapshotCallbacks()
    {
        lock (awaitLineCallbackList.SyncRoot)
        {
            var snapshot = new AwaitLineCallbackWrapper[awaitLineCallbackList.Count];
            awaitLineCallbackList.CopyTo(snapshot, 0);
            return snapshot;
        }
    }

    private readonly object _lockObject = new();

    /// <summary>
    /// Send a command and wait for the command echo
    /// </summary>
    /// <param name="command"></param>
    private void SendCommand(string command)
    {
        // The lock keeps each command together with its echo wait when several threads send at
        // once. Resetting before the write discards signals left by earlier lines. A missing echo
        // after ten seconds is only logged, and the caller carries on.
        lock (_lockObject)
        {
            var commandBytes = Encoding.ASCII.GetBytes($"{command}{commandEnd}");
            resetEvent.Reset();
            serialPort.Write(commandBytes, 0, commandBytes.Length);
            // Wait for response first, should always return
            if (!resetEvent.WaitOne(TimeSpan.FromSeconds(10)))
            {
                Logger.Warn("Wait for command response echo timed out");
            }
        }
    }

    /// <summary>
    /// Send n commands and await the command echo for each command
    /// </summary>
    /// <param name="commands"></param>
    public void SendCommand(params string[] commands)
    {
        foreach (var line in commands)
        {
            SendCommand(line);
        }
    }

    public bool SendAwaitProgram(SchneiderMotorProgram.Program program, Func<string, bool> callback, Time timeout)
    {
        return SendAndAwaitLine(SchneiderMotorProgram.Exe(program), callback, timeout);
    }

    /// <summary>
    /// Send a command and evaluate all lines recived in response after the commmand echo,
    /// return false on timeout otherwise true
    /// Note: The callbacks added should be small and add as little overhead as possible since the events may be triggered
    /// rapidly one after another. 
    /// </summary>
    /// <param name="line"></param>
    /// <param name="callback"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public bool SendAndAwaitLine(string line, Func<string, bool> callback, Time timeout)
    {
        Logger.Trace("Start await line callback");
        var awaitLineCallback = new AwaitLineCallbackWrapper(callback);
        awaitLineCallbackList.Add(awaitLineCallback);
        SendCommand(line);
        var success = awaitLineCallback.ManualResetEvent.WaitOne(timeout.TimeSpan);
         
        Logger.Trace("Clear await line callback");


        // The wait is removed whether it succeeded or timed out, which takes it out of dispatch
        // for later commands.
        if (!awaitLineCallbackList.Remove(awaitLineCallback))
        {
            Logger.Trace("Failed to remove await callback");
        }
        return success;
    }

    public void SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program program, Func<string, bool> callback, Time timeout, string timeoutMessage)
    {
        SendAndAwaitLineOrThrow(SchneiderMotorProgram.Exe(program), callback, timeout, timeoutMessage);
    }
    /// <summary>
    /// Converts a false result into a TimeoutException that carries timeoutMessage.
    /// </summary>
    public void SendAndAwaitLineOrThrow(string line, Func<string, bool> callback, Time timeout, string timeoutMessage = "Command timed out")
    {
        if (!SendAndAwaitLine(line, callback, timeout))
        {
            throw new TimeoutException(timeoutMessage);
        }
    }

    /// <summary>
    /// Releases every pending wait, each of which then returns true to its caller.
    /// </summary>
    public void Stop()
    {
        foreach (var awaitCallback in awaitLineCallbackList)
        {
            awaitCallback.Stop();
        }
    }

    public void Close()
    {
        serialPort.Dispose();
        serialPort.Close();
    }
}
