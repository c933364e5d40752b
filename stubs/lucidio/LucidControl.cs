// Stands in for the lucidio library of the LucidControl USB I/O modules (analog output AO4/AO8, digital
// output DO4) that LucidControlSampleMover, LucidControlAction and LucidControlDeviceHolder call: the library
// and the modules are not on these machines. No module is found: opening a port fails, and a module that is
// not open refuses every I/O call with IoReturn.Failed.
namespace lucidio;

public enum IoReturn
{
    IoOk = 0,
    SUCCESS = IoOk,
    Failed = 1
}

public enum DeviceType
{
}

public record ValueVOS4(double Voltage);

public record ValueCUS2(double Current);

public record ValueDI1(bool Value);

public abstract class LucidControl(string portName)
{
    // The modules enumerate as USB serial ports and answer the LucidControl protocol; no module
    // answers here, so a port never opens and there is nothing to close.
    public bool Open() => false;

    public void Close() { }

    public bool IsOpened() => false;

    public IoReturn Identify(int options) => IoReturn.Failed;

    public string GetDeviceClassName() => throw NotIdentified();

    public uint GetDeviceSnr() => throw NotIdentified();

    public int GetDeviceTypeGeneral() => throw NotIdentified();

    public DeviceType GetDeviceType() => throw NotIdentified();

    public int GetRevisionFw() => throw NotIdentified();

    public int GetRevisionHw() => throw NotIdentified();

    private InvalidOperationException NotIdentified() =>
        new($"No LucidControl module has been identified on {portName}");
}

public class LucidControlAO(string portName) : LucidControl(portName)
{
    public IoReturn SetIo(byte channel, ValueVOS4 value) => IoReturn.Failed;

    public IoReturn SetIo(byte channel, ValueCUS2 value) => IoReturn.Failed;
}

public class LucidControlDO(string portName) : LucidControl(portName)
{
    public IoReturn SetIo(byte channel, ValueDI1 value) => IoReturn.Failed;
}
