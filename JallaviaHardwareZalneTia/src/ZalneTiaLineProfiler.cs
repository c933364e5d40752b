using zalnetia;
using NLog;
using Logger = NLog.Logger;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.ZalneTia;

/// <summary>
/// Captures height profiles for the core scanner table. It is also registered as a camera, but its
/// camera driver is not part of this code base, so as a camera it lists none and refuses to
/// initialize.
/// </summary>
public class ZalneTiaLineProfiler(string settingsFolder, IRuntime? runtime = null) : AbsentCamera(runtime, "ZalneTia Line Profiler")
{
    public ZalneTiaLineProfiler(IRuntime runtime) : this("", runtime)
    {
    }

    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private const string SettingsFileName = "zalnetia_lineprofiler.json";

    private ProfilerManager? _manager;
    private Profiler3D? _profiler;
    private string? _binDir;

    public void Configure(string binDir)
    {
        _manager?.Dispose();
        _profiler = null;
        var settingsPath = Path.Combine(settingsFolder, SettingsFileName);
        _manager = new ProfilerManager();
        // Exactly one profiler must be found; with none or several, _profiler stays null and a
        // later capture fails.
        if (!_manager.readProfilerConfigFile(settingsPath) || !_manager.detectProfilers() || _manager.getProfilerCount() != 1)
        {
            Logger.Warn("Unable to detect ZalneTia Line Profiler at: " + settingsPath);
            return;
        }

        _profiler = _manager.getProfilerByIndex(0);
        var result = _profiler.init();
        if (result != image_stack_status_code_e.INTERNALCODE_PROFILER_READY)
        {
            Logger.Warn("Unable to initialize Line Profiler");
        }

        // Set even when init fails, so captures still get a file path.
        _binDir = binDir;
    }

    public async Task<ProfilerData> CaptureOnTriggerAsync(CancellationToken cancellationToken, ManualResetEventSlim signalStarted)
    {
        // The random 8-character suffix keeps each sweep from overwriting an earlier file.
        var filePath = Path.Combine(_binDir!, "lineprofiler" + Guid.NewGuid().ToString().Substring(0, 8) + ".bin");
        Logger.Debug("Capturing line profiler data to: " + filePath);
        ProfileWriter? writer = null;
        _profiler!.start();
        var frameCounter = 0;
        try
        {
            writer = new ProfileWriter();
            if (!writer.open(filePath))
            {
                Logger.Warn("Unable to open file: " + filePath);
            }
            // Set even when the file failed to open, so the scan never waits on a broken writer.
            signalStarted.Set();
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await Task.Run(() => _profiler.getUniformProfile(), cancellationToken);
                // A line with no metadata means no profile was ready; a 1 ms pause keeps the loop
                // from spinning.
                if (line.meta == null)
                {
                    await Task.Delay(1, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                writer.addUniformProfileLine(line);
                frameCounter++;
            }
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        finally
        {
            writer?.close();
            writer?.Dispose();
            // The profiler is stopped on every exit path, cancellation included, so the next scan
            // can start it again.
            _profiler.stop();
        }
        return new ProfilerData(filePath, frameCounter);
    }

    /// <summary>
    /// Represent the result from capturing ZalneTia line profiler data.
    /// </summary>
    /// <param name="FilePath">File path pointing to the BIN file</param>
    /// <param name="FrameCount">Number of profile data that has been captured in the file</param>
    public record ProfilerData(string FilePath, int FrameCount);
}
