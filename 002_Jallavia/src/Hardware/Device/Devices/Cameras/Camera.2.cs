namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Marks whether a capture is a normal scan or a dark or white reference.
/// </summary>
public enum StateType
{
    Normal,
    DarkReference,
    WhiteReference
}

public enum AcquisitionState
{
    NotInitialized,
    Started,
    Ready,
    Stopped
}

public enum CameraCaptureType
{
    Snapshot,
    Linescan
}

public interface ITemperatureCamera
{
    float[,] TemperatureAdjustment { get; set; }

    float TemperatureDiff { get; set; }
}

public interface IDynCalInterface
{
    bool DynCalEnable { get; set; }
    int DynCalLines { get; set; }
    float DynCalThreshold { get; set; }
    int DynCalNbBlockSaved { get; set; }
}
