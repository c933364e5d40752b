/*
 * Runs a conveyor by writing output values to a LucidControl device, looked up by COM port through
 * a shared holder. RunBelt writes the start value, or 1 in digital mode, to the start/stop
 * channel, and then the configured speed value if a speed channel is set. StopBelt writes the stop
 * value, or 0. Initialize reads the settings, requires an opened device and runs Identify.
 * Identify's result sets whether analog outputs take current values.
 */
using NLog;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using lucidio;

namespace Jallavia.Hardware.Jallavia;

public class LucidControlSampleMover : BaseConveyor
{

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private bool _isCurrent;
    private string _comport;
    private byte _channelStartStop;
    private double _valueStart;
    private double _valueStop;
    private byte? _channelSpeed;
    private double _valuesSpeed;
    private bool _isDigital;


    protected override void RunBelt(double velocity)
    {
        Logger.Trace("RunBelt");
        SetIo(_channelStartStop, _isDigital ? 1 : _valueStart);
        IsRunning = true;
        // The speed channel is optional, and when "valuesSpeed" is absent the value written
        // defaults to 0.
        if (_channelSpeed.HasValue)
        {
            SetIo(_channelSpeed.Value, _valuesSpeed);
        }

    }

    protected override void StopBelt()
    {
        Logger.Trace("StopBelt");
        SetIo(_channelStartStop, _isDigital ? 0 : _valueStop);
        IsRunning = false;

    }

    private void SetIo(byte channel, double valueToSet)
    {
        IoReturn state = IoReturn.Failed;
        // The device is fetched from the holder on every write, using the same port and digital
        // flag as Initialize.
        var device = LucidControlDeviceHolder.Instance.GetDevice(_comport, _isDigital);
        // For analog output, _isCurrent picks between the ValueCUS2 and ValueVOS4 value types.
        if (device is LucidControlAO deviceAo)
        {
            if (_isCurrent)
            {
                state = deviceAo.SetIo(channel, new ValueCUS2(valueToSet));
            }
            else
            {
                state = deviceAo.SetIo(channel, new ValueVOS4(valueToSet));
            }
        }

        if (device is LucidControlDO deviceDo)
        {
            // For digital output, any nonzero value sets the channel true.
            state = deviceDo.SetIo(channel, new ValueDI1(valueToSet != 0));
        }

        // state starts as Failed, so a device of neither type also logs a warning; failures are
        // only logged, never thrown.
        if (state != IoReturn.SUCCESS)
        {
            Logger.Warn($"Failed to set analog output value: {valueToSet} - state: {state.ToString()}");
        }
    }

    public override void Initialize(CommandArgs arguments)
    {
        IsRunning = false;
        _comport = arguments.GetValueOrThrowException<string>("comPort");
        _isDigital = arguments.GetValueOrThrowException<bool>("isDigital");
        _channelStartStop = arguments.GetValueOrThrowException<byte>("channelStartStop");
        _valueStart = arguments.GetValueOrThrowException<double>("startValue");
        _valueStop = arguments.GetValueOrThrowException<double>("stopValue");
        // Both speed settings are optional, unlike the required ones above, which throw when
        // missing.
        _channelSpeed = arguments.GetValueOrDefault<byte?>("channelSpeed");
        _valuesSpeed = arguments.GetValueOrDefault<double>("valuesSpeed");
        LucidControl device = LucidControlDeviceHolder.Instance.GetDevice(_comport, _isDigital);

        // An unopened device stops initialization with an ArgumentException.
        if (!device.IsOpened())
        {
            throw new ArgumentException("Failed to open connection to device: PORT=" + _comport +
                                       " MODEL=AO4");
        }

        if (device.Identify(0x00) == IoReturn.SUCCESS)
        {
            // Only these two general type codes make analog writes use current values, and
            // _isCurrent otherwise stays false.
            _isCurrent = device.GetDeviceTypeGeneral() == 0x1100 ||
                                        device.GetDeviceTypeGeneral() == 0x1101;

            Logger.Trace("DEVICE CLASS:     " + device.GetDeviceClassName());
            if (device is LucidControlAO deviceAo)
            {
                Logger.Trace($"DEVICE TYPE:      {deviceAo.GetDeviceType()}");
            }

            if (device is LucidControlDO deviceDo)
            {
                Logger.Trace($"DEVICE TYPE:      {deviceDo.GetDeviceType()}");
            }

            Logger.Trace($"FIRMWARE REV:     {device.GetRevisionFw()}");
            Logger.Trace($"GENERAL TYPE:     {device.GetDeviceTypeGeneral()}");
            Logger.Trace($"DEVICE SNR:       {device.GetDeviceSnr()}");
            Logger.Trace($"IS_CURRENT:       {_isCurrent}");
        }

        else
        {
            // A failed Identify closes the device on this port but does not throw, and later
            // writes look the device up again through the holder.
            Logger.Error("Identify Failed");
            LucidControlDeviceHolder.Instance.CloseDeviceOnPort(_comport);
        }
    }

    public override void Dispose()
    {
        // The device is closed by port number through the shared holder.
        LucidControlDeviceHolder.Instance.CloseDeviceOnPort(_comport);
    }
}
