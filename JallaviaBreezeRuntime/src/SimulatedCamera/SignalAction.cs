/*
 * Drives a device over a serial port by sending ASCII commands ending in a carriage return and
 * matching replies that end in a newline. Tier states are encoded as one digit per tier from
 * TierMode and sent after a WR prefix, and update succeeds only once a reply line contains OK.
 * Received bytes arrive through the port's DataReceived event. There SerialEvent splits them into
 * lines and feeds the single pending AwaitLineCallbackWrapper while the sending thread waits on
 * it.
 */
using System.IO.Ports;
using System.Text;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Device.Util;
using AutoResetEvent = System.Threading.AutoResetEvent;

namespace Jallavia.Breeze.Runtime.SimulatedCamera;

public class SignalAction
{
    /// <summary>
    /// The numeric values are the digits written for each tier in the WR command, so each one is a
    /// single digit from 0 to 3.
    /// </summary>
    public enum TierMode
    {
        Off = 0,
        Permanent = 1,
        BlinkingMode1 = 2,
        BlinkingMode2 = 3
    }

    private class TierList: List<Tier>
    {
        public TierList()
        {
            // Creates five tiers with indices 0 to 4; ToString shows them 1-based, so index 0
            // prints as Tier 1.
            for (int i = 0; i < 5; i++)
            {
                Add(new Tier(i));
            }
        }

        public void changeMode(TierMode mode)
        {
            foreach (var tier in this)
            {
                tier.changeMode(mode);
            }
        }
        
    }

    public class Tier
    {
        public Tier(int index, TierMode mode = TierMode.Off)
        {
            Index = index;
            Mode = mode;
        }

        public int Index { get; }

        public void changeMode(TierMode mode)
        {
            Mode = mode;
            // Records the local time of every mode change, even when the new mode equals the old
            // one.
            ModeChanged = DateTime.Now;
        }

        public TierMode Mode { get; private set; }
        public DateTime ModeChanged { get; private set; }

        public override string ToString()
        {
            return "Tier " + (Index + 1);
        }
    }
    
    public class AwaitLineCallbackWrapper(Func<string, bool> callback)
    {
        public bool Satisfied { get; private set; }

        /// <summary>
        /// The flag latches: once the callback returns true for a line, later lines are not passed
        /// to it.
        /// </summary>
        public void HandleMessage(string line)
        {
            if (!Satisfied)
            {
                Satisfied = callback(line);
            }
        }
    }

    public class LampSerialCommunication
    {
        private const char endOfInputChar = '\n';
        private const string commandEnd = "\r";

        private static readonly Time DEFAULT_TIMEOUT = new Time.Seconds(5);
        private SerialPort serialPort = null!;
        private readonly AutoResetEvent resetEvent = new (false);

        private AwaitLineCallbackWrapper? awaitLineCallback;
        private readonly StringBuilder receiveBuffer = new();

        public void Connect(IBreezeProgress pManager, ComPort port)
        {
            // Uses 9600 baud, 8 data bits, no parity, one stop bit and ASCII text; the receive
            // handler is attached before the port is opened.
            serialPort = new SerialPort(port.Name, 9600, Parity.None, 8, StopBits.One){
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
        }

        public void disconnect()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
        }

        public bool Connected => serialPort.IsOpen;

        public void SendCommand(string command)
        {
            byte[] buffer = Encoding.ASCII.GetBytes(command + commandEnd);
            serialPort.Write(buffer, 0, buffer.Length);
            // Waits up to 10 seconds for SerialEvent to signal that bytes arrived; the wait result
            // is not checked, so the method returns either way.
            resetEvent.WaitOne(TimeSpan.FromSeconds(10));
        }

        public void SendAndAwaitLineOrThrow(string line, Func<string, bool> callback, Time timeout,
            string timeoutMessage = "Command timed out")
        {
            if (!SendAndAwaitLine(line, callback, timeout))
            {
                throw new TimeoutException(timeoutMessage);
            }
        }

        public bool SendAndAwaitLine(string line, Func<string, bool> callback, Time timeout)
        {
            // Only one wait can be pending, since a new wrapper replaces any earlier one, and
            // SerialEvent reads this field from the receive thread.
            lock (this)
            {
                awaitLineCallback = new AwaitLineCallbackWrapper(callback);
            }

            SendCommand(line);
            // AwaitAndReturn gets the Satisfied check, a 100 ms step and the timeout, and a
            // cleared wrapper counts as satisfied; the field is reset afterwards so later lines
            // reach no callback.
            var result = ThreadUtil.AwaitAndReturn(() => awaitLineCallback?.Satisfied ?? true,
                new Time.MilliSeconds(100), timeout);
            awaitLineCallback = null;
            return result;
        }

        public void update(List<Tier> tiers)
        {
            // For tiers in modes Permanent, Off, BlinkingMode1, Off and BlinkingMode2 this sends
            // WR10203 plus a carriage return, then throws TimeoutException unless a line
            // containing OK satisfies the wait within the 5 second timeout.
            SendAndAwaitLineOrThrow("WR" + GetOutput(tiers), line => line.Contains("OK"),
                DEFAULT_TIMEOUT, "Failed to update tiers, operation timed out");
        }

        private string GetOutput(List<Tier> tiers)
        {
            var stringBuilder = new StringBuilder();
            foreach (var tier in tiers)
            {
                stringBuilder.Append((int)tier.Mode);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Each read returns the bytes available at that moment, so a reply may arrive split across
        /// calls; fragments are buffered and the callback sees complete lines.
        /// </summary>
        public void SerialEvent(object sender, SerialDataReceivedEventArgs e)
        {
            var serialPortTemp = (SerialPort)sender;
            if (serialPortTemp?.BytesToRead > 0)
            {
                var bytes = new byte[serialPortTemp.BytesToRead];
                serialPortTemp.Read(bytes, 0, bytes.Length);
                string line = Encoding.ASCII.GetString(bytes);
                // Any received bytes release the wait in SendCommand, whether or not they complete
                // a line.
                resetEvent.Set();
                lock (receiveBuffer)
                {
                    receiveBuffer.Append(line);
                    var text = receiveBuffer.ToString();
                    // Only text up to the last newline is handed out, and the tail stays buffered:
                    // if O arrives and then K\r\nST, the text is OK\r\nST and end is 3. One line,
                    // OK\r, is passed on with its carriage return kept, which Contains still
                    // matches, and ST remains in the buffer.
                    var end = text.LastIndexOf(endOfInputChar);
                    if (end >= 0)
                    {
                        receiveBuffer.Remove(0, end + 1);
                        foreach (var completeLine in text.Substring(0, end).Split(endOfInputChar))
                        {
                            awaitLineCallback?.HandleMessage(completeLine);
                        }
                    }
                }
            }
        }
    }
}
