/*
 * Camera state, acquisition state and capture mode enums, plus property-only settings for
 * temperature correction and dynamic calibration. Many names are aliases of one value, so Pending,
 * Shutter and CloseShutter all equal DarkReference and cannot be told apart.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public enum StateType
{
    Normal,
    Raw = Normal,
    On = Normal,
    Data = Normal,
    OpenShutter = Normal,
    Measure = Normal,
    DarkReference,
    Dark = DarkReference,
    Pending = DarkReference,
    Shutter = DarkReference,
    CloseShutter = DarkReference,
    Disabled = DarkReference,
    WhiteReference,
    White = WhiteReference,
    TakeReferenceImage = WhiteReference,
    /// <summary>
    /// Idle follows the last distinct value, WhiteReference (2), so it is 3, RUNNING 4 and
    /// DistroCorrection 5.
    /// </summary>
    Idle,
    RUNNING,
    DistroCorrection
}

public enum AcquisitionState
{
    NotInitialized,
    Started,
    Ready,
    Stopped,
    PostCapture,
    None = NotInitialized,
    Active = Started
}

public enum CameraCaptureType
{
    Snapshot,
    Linescan,
    Push,
    SpatialScan,
    Line = Linescan,
    LineScan = Linescan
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
