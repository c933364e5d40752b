// Stands in for the zalnetia SWIG wrapper over the ZalneTia native library, as far as the ZalneTia
// drivers (JallaviaHardwareZalneTia, Jallavia/src/Hardware/ZalneTia) call it: the native library and the ZalneTia cameras, Telops cameras,
// stages and line profilers are not on these machines. The managers detect no device, so the drivers
// run their own not-found paths; the types that only a detected device hands out (cameras, stages,
// profilers, image lines) are abstract, as no instance of them can exist here.
using System.Runtime.InteropServices;

namespace zalnetia;

public enum ReturnCode
{
    OK = 0,
    zalnetia_node_return_OK = OK,
    RET_SUCCESS = OK,
    SPATIAL_NOT_SUPPORTED = -1
}

public enum AcquisitionStatus { STOPPED }

public enum ShutterStatus { OPEN }

public enum ModelId { FX10_MWIR }

public enum ImageOptions { RAW_BP }

public enum image_format_e { CF_16BIT_UNSIGNED_INT }

public enum shutter_state_e { STATE_ON }

public enum image_stack_status_code_e { INTERNALCODE_PROFILER_READY }

public enum State
{
    FTIR_STATE_CALIBRATING,
    FTIR_STATE_COOLING,
    FTIR_STATE_SPECTROMETER_IN_SIT,
    FTIR_STATE_SPECTROMETER_MODE
}

public enum calib_matrix_e
{
    CALIB_MATRIX_DARK,
    CALIB_MATRIX_DIR_DIR,
    CALIB_MATRIX_DIR_HEMIS,
    CALIB_MATRIX_EMISSIVITY,
    CALIB_MATRIX_FF,
    CALIB_MATRIX_HEMIS_DIR,
    CALIB_MATRIX_HEMIS_HEMIS,
    CALIB_MATRIX_NL,
    CALIB_MATRIX_REFLECTIVITY,
    CALIB_MATRIX_SPECTRALON,
    CALIB_MATRIX_UMBRA
}

/// <summary>
/// The SWIG proxies' dispose pattern.
/// </summary>
public abstract class NativeObject : IDisposable
{
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    // A stand-in holds no native object, so the base has nothing to release.
    protected virtual void Dispose(bool disposing)
    {
    }
}

public class IntVector(IEnumerable<int> values) : List<int>(values);

public class DoubleVector(IEnumerable<double> values) : List<double>(values);

/// <summary>
/// A read-only buffer the library hands out, copied out element by element or as raw bytes.
/// </summary>
public class ConstBuffer<T>(T[] values) where T : unmanaged
{
    public ulong size => (ulong)values.Length;

    public void copyToDestination(T[] destination) => values.CopyTo(destination, 0);

    public void copyToBytes(byte[] destination) => MemoryMarshal.AsBytes(values.AsSpan()).CopyTo(destination);

    protected T[] Values => values;
}

public class ConstBufferDouble(double[] values) : ConstBuffer<double>(values)
{
    public DoubleVector getList() => new(Values);
}

public class ConstBufferInt(int[] values) : ConstBuffer<int>(values);

public class ConstBufferUnsignedShort(ushort[] values) : ConstBuffer<ushort>(values);

public class calibration_parameters_t
{
    public double dw;
    public double SF;
    public double pixelsize_x;
    public double pixelsize_y;
    public double aperture_size;
    public int bitshift;
}

public record image_stat_t(ulong frame_number, ulong behind_frames);

public record stage_status_t(bool target_speed_reached);

public record ImageLineUnsignedShort(ConstBufferUnsignedShort buffer, image_stat_t stat, stage_status_t stage, ulong timestamp_host_ns);

public class Logger : NativeObject
{
    public enum zalnetia_logtype_t
    {
        ZALNETIA_LOGTYPE_STATUS,
        ZALNETIA_LOGTYPE_DEBUG,
        ZALNETIA_LOGTYPE_ERROR,
        ZALNETIA_LOGTYPE_SEVERE,
        ZALNETIA_LOGTYPE_TIME
    }

    private static Logger? _instance;

    private Logger()
    {
    }

    /// <summary>
    /// The option argument is ignored, and repeated calls return the same instance.
    /// </summary>
    public static Logger createInstance(bool option) => _instance ??= new Logger();

    /// <summary>
    /// Throws until createInstance has run, or again after the instance is disposed, because
    /// disposing clears the shared instance.
    /// </summary>
    public static Logger getInstance() => _instance ?? throw new InvalidOperationException("No ZalneTia logger instance created");

    protected override void Dispose(bool disposing) => _instance = null;
}

/// <summary>
/// Receives the library's log lines; without the library no line is ever sent.
/// </summary>
public abstract class LoggerCallback : NativeObject
{
    public abstract void handle(long secondsSinceEpoch, ulong milliseconds, Logger.zalnetia_logtype_t type, string message);
}

public class CameraManager : NativeObject
{
    public static string getLibraryVersion() => "stand-in (ZalneTia library not installed)";

    /// <summary>
    /// Succeeds for any existing directory without reading anything from it, so a settings check
    /// passes whenever the folder exists, even if it holds no valid settings.
    /// </summary>
    public bool readSettingsFromPath(string path) => Directory.Exists(path);

    // No ZalneTia camera is attached to this machine.
    public bool detectCameras(bool option) => false;

    public uint getCount() => 0;

    public Camera getCameraByIndex(uint index) => throw new ArgumentOutOfRangeException(nameof(index), "No ZalneTia camera detected");
}

public class FTIRCameraManager : NativeObject
{
    /// <summary>
    /// Like the other config readers here, this only checks that the file exists and parses none of
    /// it, so detection still finds no Telops camera.
    /// </summary>
    public bool readCameraConfigFile(string path) => File.Exists(path);

    // No Telops camera is attached to this machine.
    public bool detectCameras() => false;

    public uint getCameraCount() => 0;

    public FTIRCamera getCameraByIndex(uint index) => throw new ArgumentOutOfRangeException(nameof(index), "No Telops camera detected");
}

public class StageManager : NativeObject
{
    public bool readStagesConfigFile(string path) => File.Exists(path);

    // No ZalneTia stage is attached to this machine.
    public bool detectStages() => false;

    public uint getStageCount() => 0;

    public Stage getStageByIndex(uint index) => throw new ArgumentOutOfRangeException(nameof(index), "No ZalneTia stage detected");
}

public class ProfilerManager : NativeObject
{
    public bool readProfilerConfigFile(string path) => File.Exists(path);

    // No line profiler is attached to this machine.
    public bool detectProfilers() => false;

    public int getProfilerCount() => 0;

    public Profiler3D getProfilerByIndex(int index) => throw new ArgumentOutOfRangeException(nameof(index), "No line profiler detected");
}

public abstract class Camera : NativeObject
{
    public abstract bool readyForInit();
    public abstract ReturnCode init(uint bufferSize, uint bufferSizePreprocessing);
    public abstract ReturnCode initAcquisition();
    public abstract ReturnCode preAcquisition();
    public abstract ReturnCode waitForPreAcquisitionComplete();
    public abstract ReturnCode startAcquisition(uint firstFrameTimeoutMs);
    public abstract ReturnCode startAcquisitionNoWait();
    public abstract ReturnCode stopAcquisition();
    public abstract AcquisitionStatus getAcquisitionStatus();
    public abstract ImageLineUnsignedShort getNextImage(ImageOptions options, int timeoutMs);
    public abstract ReturnCode releaseImage();
    public abstract uint getIntegrationTime();
    public abstract ReturnCode setIntegrationTime(uint integrationTime);
    public abstract uint getFramePeriod();
    public abstract ReturnCode setFramePeriod(uint framePeriod);
    public abstract ushort getAverageFrames();
    public abstract ReturnCode setAverageFrames(ushort averageFrames);
    public abstract ReturnCode getParameter(string name, ref double value);
    public abstract ReturnCode getParameter(string name, ref uint value);
    public abstract ReturnCode getSensorTemperature(ref double temperature);
    public abstract uint getMaxPixelValue();
    public abstract bool getSpectralROISupport();
    public abstract IntVector getSpectralROI();
    public abstract ReturnCode setSpectralROI(IntVector roi);
    public abstract ReturnCode getSpatialROI(ref uint firstLine, ref uint lineCount);
    public abstract ReturnCode setSpatialROI(uint firstLine, uint lineCount);
    public abstract bool getUseExternalTrigger();
    public abstract ReturnCode setUseExternalTrigger(bool useExternalTrigger);
    public abstract ReturnCode setEventOutputEnabled(bool enabled);
    public abstract ReturnCode setIncludeStageMetadata(Stage? stage);
    public abstract string getId();
    public abstract uint getSerialNumber();
    public abstract int getModelId();
    public abstract uint getSpatialSize();
    public abstract uint getSpectralSize();
    public abstract uint getResampledSpatialSize();
    public abstract uint getResampledSpectralSize();
    public abstract ConstBufferDouble getSpectralCalibrationMatrix();
    public abstract ConstBufferDouble getFullSpectralCalibrationMatrix();
    public abstract ConstBufferDouble getSpectralCalibrationPerBand();
    public abstract ConstBufferDouble getREMatrix();
    public abstract ConstBufferDouble getQEMatrix();
    public abstract ConstBufferDouble? getCalibrationMatrix(calib_matrix_e matrix);
    public abstract bool getCalibrationMatrixAvailable(calib_matrix_e matrix);
    public abstract ConstBufferInt getBadPixels();
    public abstract calibration_parameters_t getCalibrationParameters();
    public abstract ConstBufferDouble? getTemperatureCompensationModel();
    public abstract uint getLensCount();
    public abstract uint getLensId();
    public abstract string getLensName();
    public abstract string getLensNameFromId(uint lensId);
    public abstract ReturnCode useLensId(uint lensId);
    public abstract ReturnCode getLensWorkingDistance(ref double workingDistance);
    public abstract ReturnCode getLensFieldOfView(ref double fieldOfView);
    public abstract ShutterStatus getShutterStatus();
    public abstract ReturnCode openShutter();
    public abstract ReturnCode closeShutter();
}

public abstract class FTIRCamera : NativeObject
{
    public abstract string getId();
    public abstract State getState();
    public abstract CalibrationStatus getCalibrationStatus();
    public abstract ReturnCode getTemperature(ref double temperature);
    public abstract ReturnCode getIntegrationTime(ref double integrationTime);
    public abstract ReturnCode setIntegrationTime(float integrationTime);
    public abstract uint getPreviewWidth();
    public abstract uint getPreviewHeight();
    public abstract ConstBufferDouble getFullSpectralCalibration();
    public abstract ReturnCode getDistanceSetpoint(ref double distance);
    public abstract ReturnCode setDistanceSetpoint(float distance);
    public abstract ReturnCode setKeepDistanceSetpoint(bool keep);
    public abstract ReturnCode startCalibration();
    public abstract ReturnCode stopCalibration();
    public abstract ReturnCode startMeasurement();
    public abstract ReturnCode stopMeasurement();
    public abstract ReturnCode startRecording();
    public abstract ReturnCode stopRecording();
    public abstract uint getDatacubeCount();
    public abstract string getDatacube(uint index);
    public abstract ReturnCode clearDatacubes();
}

public abstract class Stage : NativeObject
{
    public abstract ReturnCode setPeriodicMovementCheckRequired(bool required);
    public abstract ReturnCode getSpeed(ref double speed);
    public abstract ReturnCode setSpeed(double speed);
    public abstract ReturnCode getMaxSpeed(ref double maxSpeed);
    public abstract ReturnCode getPosition(ref double position);
    public abstract ReturnCode getAbsoluteMax(ref double max);
    public abstract ReturnCode getAbsoluteMin(ref double min);
    public abstract ReturnCode getAcceleration(ref double acceleration);
    public abstract ReturnCode getDeceleration(ref double deceleration);
    public abstract ReturnCode getMoveStatusFromPeriodicChecker(ref bool movementStarted, ref bool speedReached);
    public abstract ReturnCode isMoving(ref bool moving);
    public abstract ReturnCode moveAbsolute(double position);
    public abstract ReturnCode moveHome();
    public abstract ReturnCode setCurrentAsZero();
    public abstract ReturnCode stop();
    public abstract ReturnCode getType(out string type);
}

public abstract class UniformProfileLine
{
    /// <summary>
    /// Null when no profile was ready.
    /// </summary>
    public abstract object? meta { get; }
}

public abstract class Profiler3D : NativeObject
{
    public abstract image_stack_status_code_e init();
    public abstract ReturnCode start();
    public abstract ReturnCode stop();
    public abstract UniformProfileLine getUniformProfile();
}
