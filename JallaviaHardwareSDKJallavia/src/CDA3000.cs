/*
 * Drives a conveyor belt over a serial port by turning a signed velocity into a direction write
 * and a clamped integer frequency write. Every write and read first sends a fixed query frame and
 * reads its 14-byte reply. A write adds the value as eight uppercase hex digits, a terminator byte
 * 3 and an XOR checksum to a fixed command prefix. It then reads a two-byte reply, whose second
 * byte callers compare with ACK, and sends a single EOT byte. Initialize must run before any belt
 * call, because it creates and opens the port that every exchange uses.
 */
using System.Globalization;
using System.IO.Ports;
using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Hardware.Jallavia;

public class CDA3000 : BaseConveyor
{
    private readonly static int MotorFrequencyIndex = 0;
    private readonly static int ACK = 6;
    private readonly static int MaxFrequency = 1000;
    private readonly static byte[] _siof_x = { 0x04, 0x04, 0x41, 0x30, 0x30, 0x30, 0x38, 0x35, 0x05 };
    private readonly static byte[] _requestXH = {
                4,
                4,
                65,
                55,
                48,
                52,
                54,
                48,
                48,
                48,
                48,
                48,
                48,
                49,
                48,
                5};
    private readonly static byte[] _writeXH010 = { 4, 4, 65, 2, 55, 48, 52, 54, 48, 48, 48, 48, 49, 48, 48, 49, 61 };
    private readonly static byte[] _writeXH011 = { 0x04, 0x04, 0x41, 0x02, 0x37, 0x30, 0x34, 0x36, 0x30, 0x30, 0x30, 0x30, 0x31, 0x31, 0x30, 0x31, 0x3D };
    /// <summary>
    /// StopBelt writes this value to the same variable RunBelt uses for frequency, rather than
    /// zero.
    /// </summary>
    private readonly static int MotorStopSpeed = 4;

    private readonly static byte[] _eot = { 0x04 };

    private SerialPort serialPort;

    public override void Dispose()
    {

        serialPort?.Close();
    }


    public override void Initialize(CommandArgs args)
    {
        // A missing "SerialPort" argument gives -1, which produces the port name "COM-1".
        int port = args.GetValueInt("SerialPort", -1);
        // The port uses 57600 baud, even parity, 7 data bits and one stop bit, and each byte read
        // or written may wait up to 500 ms before timing out.
        serialPort = new SerialPort("COM" + port, 57600, Parity.Even, 7, StopBits.One)
        {
            ReadTimeout = 500,
            WriteTimeout = 500,
            Encoding = System.Text.Encoding.ASCII
        };
        Direction = ParseDirection(args);
        if (!serialPort.IsOpen)
        {
            serialPort.Open();
        }
        // Stop is called only after the port is open, because belt commands go through serialPort.
        Stop();


    }

    protected virtual int ConvertToFrequency(double speed)
    {
        // The speed is divided by the gear factor, truncated and clamped to 0..MaxFrequency; for
        // example 100 / 0.23211555 ≈ 430.8 gives 430, while 300 gives about 1292 and is clamped to
        // 1000.
        int freq = (int)(speed / GetGearFactor());
        if (freq < 0)
        {
            freq = 0;
        }

        if (freq > MaxFrequency)
        {
            freq = MaxFrequency;
        }

        return freq;
    }

    protected virtual float GetGearFactor()
    {
        return 0.23211555f;
    }

    protected override void RunBelt(double velocity)
    {
        // The sign is flipped first, so a positive requested velocity writes direction value 2 and
        // a negative one writes 1; the frequency is then computed from the magnitude.
        velocity *= -1;
        SetDirection(velocity > 0);

        var i = Send(_writeXH011, 11, ConvertToFrequency(Math.Abs(velocity)));
        // A full read exchange follows the write, so a read timeout here comes out of RunBelt as
        // an exception.
        Read(0);


        Logger.Debug("Send: " + i);
    }

    protected override void StopBelt()
    {
        // A reply other than ACK is only logged, and exceptions from the exchange are not caught
        // here.
        if (Send(_writeXH011, 11, MotorStopSpeed) != ACK)
        {
            Logger.Error("Didn't get ACK on stopping the motor - this is probably bad");
        }


    }

    protected override double Acceleration => 5000.0;

    protected override int StopDelayForSpeed(float speed)
    {
        return 5;
    }

    private bool IsPowered()
    {
        try
        {
            return Read(MotorFrequencyIndex) != 0;
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
            return false;
        }
    }

    private uint Read(int variableIndex)
    {
        ReadSIOFX();
        serialPort.Write(_requestXH, 0, _requestXH.Length);
        // Waits for exactly 97 bytes (14 + 76 + 4 + 3); if fewer arrive within the timeout, the
        // call ends in an exception.
        var responseAll = ReadExactly(14 + 76 + 4 + 3);
        string response = System.Text.ASCIIEncoding.ASCII.GetString(responseAll);
        // The field starts after the 14-byte header and one more byte and is eight characters
        // long, so one value is parsed and only index 0 exists.
        int start = 14 + 1;
        int length = 8;
        string active_variables = response.Substring(start, length);
        if (active_variables.Length % length != 0)
        {
            throw new Exception("The returned response was of an invalid length: " + active_variables.Length + " vs " + length);
        }

        uint[] hexValue = new uint[active_variables.Length / length];

        for (int i = 0; i < hexValue.Length; i++)
        {
            string value = active_variables.Substring(i * length, (i + 1) * length);
            Logger.Debug("Read " + i + ": " + value);
            // The field is parsed as hex, so "0000012C" becomes 300.
            hexValue[i] = uint.Parse(value, NumberStyles.HexNumber);
        }

        return hexValue[variableIndex];
    }

    private byte[] ReadExactly(int bytes)
    {
        byte[] responseAll = new byte[bytes];
        for (int i = 0; i < bytes; i++)
        {
            // Each ReadByte waits up to ReadTimeout, and a timeout throws away the bytes gathered
            // so far.
            int b = serialPort.ReadByte();
            responseAll[i] = (byte)b;
        }

        return responseAll;
    }

    private byte[] ReadSIOFX()
    {
        serialPort.Write(_siof_x, 0, _siof_x.Length);
        return ReadExactly(14);
    }

    private byte Send(byte[] command, int index, int value)
    {
        try
        {
            // A failed preliminary query is swallowed, so the write frame is still sent.
            ReadSIOFX();
        }
        catch (Exception)
        {
            //ignore
        }


        // For example, 430 becomes "000001AE".
        string hex = value.ToString("X").PadLeft(8, '0');
        // The buffer has room for the command, eight hex digits, the terminator and the checksum
        // byte.
        byte[] b = new byte[command.Length + 8 + 1 + 1];
        int index2 = 0;
        while (index2 < command.Length)
        {
            b[index2] = command[index2];

            index2++;
        }

        int position = index2;
        int index3 = 0;
        while (index3 < 8)
        {
            b[position] = (byte)hex[index3];

            index3++;
            position++;
        }

        int checksumIndex = position + 1;
        b[position] = 3;
        byte checksum = 0;
        // The XOR runs from index 4 through the terminator, so the first four prefix bytes are not
        // included.
        for (int index4 = 4; index4 < checksumIndex; index4++)
        {
            checksum = (byte)(checksum ^ b[index4]);

        }

        b[checksumIndex] = checksum;
        serialPort.Write(b, 0, b.Length);
        
        byte[] responseAll = ReadExactly(2);
        serialPort.Write(_eot, 0, _eot.Length);
        // Only the second reply byte is returned.
        return responseAll[1];

    }

    private bool SetDirection(bool forward)
    {
        try
        {
            // Forward writes 1 and reverse writes 2; a non-ACK reply or any exception gives false,
            // and exceptions are also logged.
            var b = Send(_writeXH010, 10, forward ? 1 : 2);
            if (b == CDA3000.ACK)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }

        return false;
    }


}
