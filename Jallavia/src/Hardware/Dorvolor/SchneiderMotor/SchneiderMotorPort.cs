using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;
using NLog;

namespace Jallavia.Hardware.Dorvolor.SchneiderMotor
{
    public class SchneiderMotorPort
    {
        private readonly SerialPort serialPort;
        private readonly ComPort comPort;
        private readonly AutoResetEvent resetEvent;
        private readonly StringBuilder dataRecivedBuffer;
        private readonly char endOfInputChar = '\n';
        private readonly char commandEnd = '\r';
        /// <summary>
        /// A synchronized collection is used because callbacks are added from the calling thread
        /// while the data event reads them on the serial thread.
        /// </summary>
        private readonly System.Collections.Generic.SynchronizedCollection<AwaitLineCallbackWrapper> awaitLineCallbackList = new System.Collections.Generic.SynchronizedCollection<AwaitLineCallbackWrapper>();
        private readonly object _lockObject = new object();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public SchneiderMotorPort(ComPort comPort)
        {
            serialPort = new SerialPort(comPort.Name, 9600, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 500,
                WriteTimeout = 500,
                NewLine = endOfInputChar.ToString(),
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

        /// <summary>
        /// Tries to reads the serial port and the specified pattern.
        /// This will discard any logs, as it will time out
        /// </summary>
        /// <returns></returns>
        public bool DetectMotor()
        {
            try
            {
                // Any reply line at all counts as a motor found; a silent port returns false after
                // 5 seconds.
                return SendAndAwaitLine(
                    "PR ER",
                    line => true,
                    new Seconds(5));
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// The event handler when the serial port has a new input
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void SerialEvent(object sender, SerialDataReceivedEventArgs e)
        {
            var port = (SerialPort)sender;
            var bytesToRead = port?.BytesToRead;
            if (bytesToRead is null or <= 0)
            {
                return;
            }
            try
            {
                //Read the message
                byte[] data = new byte[bytesToRead.Value];
                port.Read(data, 0, data.Length);
                dataRecivedBuffer.Append(Encoding.ASCII.GetString(data));

                //Check if we have a message
                var messagesInBffer = dataRecivedBuffer.ToString();
                if (messagesInBffer.Contains(endOfInputChar))
                {
                    //Keep only what follows the last line end, discard earlier messages
                    var lastIndexOfEnd = messagesInBffer.LastIndexOf(endOfInputChar);
                    // Leaves the last newline and any partial line after it in the buffer. The
                    // lines already split off are not read again, but the leftover is joined with
                    // the next data before the next split.
                    dataRecivedBuffer.Remove(0, lastIndexOfEnd);
                    // Each complete line goes to every waiting callback, in the order the lines
                    // arrived.
                    var messages = messagesInBffer.Substring(0, lastIndexOfEnd).Split(endOfInputChar, StringSplitOptions.RemoveEmptyEntries);
                    AwaitLineCallbackWrapper[] callbacks;
                    lock (awaitLineCallbackList.SyncRoot)
                    {
                        callbacks = new AwaitLineCallbackWrapper[awaitLineCallbackList.Count];
                        awaitLineCallbackList.CopyTo(callbacks, 0);
                    }
                    foreach (var message in messages)
                    {
                        Logger.Trace("Read line: " + message);
                        foreach (var awaitLineCallback in callbacks)
                        {
                            awaitLineCallback.HandleMessage(message);
                        }
                    }
                    // Any received line counts as the echo that SendCommand waits for.
                    resetEvent.Set();
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged, not thrown, because a throw from the data event would not
                // reach any caller.
                Logger.Warn(exception);
            }
        }

        internal ComPort GetPort()
        {
            return comPort;
        }

        /// <summary>
        /// Sends a command, this also blocks until we have recived a echo back
        /// </summary>
        /// <param name="command">the command to send, the </param>
        private void SendCommand(string command)
        {
            // The lock keeps commands one at a time, so each echo matches its own command.
            lock (_lockObject)
            {
                var commandBytes = Encoding.ASCII.GetBytes($"{command}{commandEnd}");
                resetEvent.Reset();
                serialPort.Write(commandBytes, 0, commandBytes.Length);

                bool waitForEcho = resetEvent.WaitOne(TimeSpan.FromSeconds(10));
                if (!waitForEcho)
                {
                    // A missing echo only logs a warning; the send still goes ahead as if it had
                    // worked.
                    Logger.Warn("Wait for command response echo timed out");
                }
            }
        }

        public void SendCommand(params string[] commands)
        {
            foreach (var command in commands)
            {
                SendCommand(command);
            }
        }

        public bool SendAwaitProgram(SchneiderMotorProgram.Program program, Func<string, bool> callback, Time timeout)
        {
            return SendAndAwaitLine(SchneiderMotorProgram.Exe(program), callback, timeout);
        }

        /// <summary>
        /// Sends the command and awaits a line from the serial port
        /// checked with the specified callback, will not timeout if recived callback is never hit, but we do break on the 
        /// timeout in the Wait
        /// Callback should return true if we should break, and false if we should continue
        /// </summary>
        /// <param name="line"></param>
        /// <param name="callback"></param>
        /// <param name="timeout"></param>
        /// <returns>true if we recived a correct callback, false if we timed out</returns>
        public bool SendAndAwaitLine(string line, Func<string, bool> callback, Time timeout)
        {
            Logger.Trace("Start await line callback");
            var awaitLineCallbackWrapper = new AwaitLineCallbackWrapper(callback);
            // The callback is registered before the send, so a reply that comes back quickly is
            // not missed.
            awaitLineCallbackList.Add(awaitLineCallbackWrapper);
            SendCommand(line);
            // Also returns true when Stop releases the wait, so true does not always mean the
            // callback matched.
            bool success = awaitLineCallbackWrapper.ManualResetEvent.WaitOne(timeout.TimeSpan);
            Logger.Trace("Clear await line callback");
            if (!awaitLineCallbackList.Remove(awaitLineCallbackWrapper))
            {
                Logger.Trace("Failed to remove await callback");
            }
            return success;
        }

        /// <summary>
        /// Wrapper around SendAndAwaitLine because it's such a common operation
        /// </summary>
        /// <param name="program"></param>
        /// <param name="callback"></param>
        /// <param name="timeout"></param>
        /// <param name="timeoutMessage"></param>
        /// <exception cref="TimeoutException"></exception>
        public void SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program program, Func<string, bool> callback, Time timeout, string timeoutMessage)
        {
            SendAndAwaitLineOrThrow(SchneiderMotorProgram.Exe(program), callback, timeout, timeoutMessage);
        }

        /// <summary>
        /// Wrapper around SendAndAwaitLine because it's such a common operation
        /// </summary>
        /// <param name="line"></param>
        /// <param name="callback"></param>
        /// <param name="timeout"></param>
        /// <param name="timeoutMessage"></param>
        /// <exception cref="TimeoutException"></exception>
        public void SendAndAwaitLineOrThrow(string line, Func<string, bool> callback, Time timeout, string timeoutMessage = "Command timed out")
        {
            bool success = SendAndAwaitLine(line, callback, timeout);
            if (!success)
            {
                throw new TimeoutException(timeoutMessage);
            }
        }

        public void Stop()
        {
            foreach (var awaitLineCallbackWrapper in awaitLineCallbackList)
            {
                awaitLineCallbackWrapper.Stop();
            }
        }

        public void Close()
        {
            serialPort.Dispose();
            serialPort.Close();
        }

        public class AwaitLineCallbackWrapper
        {
            public ManualResetEvent ManualResetEvent;

            public readonly Guid Id;
            private readonly Func<string, bool> callback;

            public AwaitLineCallbackWrapper(Func<string, bool> callback)
            {
                ManualResetEvent = new ManualResetEvent(false);
                Id = Guid.NewGuid();
                this.callback = callback;
            }


            public void HandleMessage(string line)
            {
                // Once set, the wrapper ignores further lines, so the callback stops seeing
                // messages after it returned true.
                if (!ManualResetEvent.WaitOne(0) && callback(line))
                {
                    ManualResetEvent.Set();
                }
            }

            public void Stop()
            {
                ManualResetEvent.Set();
            }

            public override bool Equals(object obj)
            {
                // Equality by Id lets Remove find exactly this wrapper, even if two share the same
                // callback.
                return obj is AwaitLineCallbackWrapper callback && Id.Equals(callback.Id);
            }

            public override int GetHashCode()
            {
                return Id.GetHashCode();
            }
        }
    }
}
