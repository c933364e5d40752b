/*
 * Keeps the current process id in a "runtime.pid" file inside a settings folder while the handler
 * is alive. The factory builds the handler, and the constructor writes the file straight away.
 * Dispose removes the file once, and only if it still holds this process's id, so a file that
 * another process has since written is left in place. A separate check reads the file and reports
 * a running instance when a live process with the recorded id has a name that starts with the
 * configured prefix.
 */
using NLog;

namespace Jallavia.Breeze.Runtime;

public sealed class PidFileHandler : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly string _pidFilePath;
    private readonly int _currentPid;
    private readonly string _processNamePrefix;

    private bool _disposed;

    /// <summary>
    /// Construction has a side effect: the pid file is written before the constructor returns.
    /// </summary>
    private PidFileHandler(string settingsFolderPath, string processNamePrefix)
    {
        _pidFilePath = Path.Combine(settingsFolderPath, "runtime.pid");
        _currentPid = Environment.ProcessId;
        _processNamePrefix = processNamePrefix;

        WritePid();
    }

    /// <summary>
    /// A null folder falls back to the shared Breeze settings folder, so callers normally pass
    /// nothing.
    /// </summary>
    public static PidFileHandler CreatePidFileHandler(string? settingsFolderPath = null, string processNamePrefix = "BreezeRuntime")
    {
        return new PidFileHandler(settingsFolderPath ?? Client.Core.BreezePaths.BreezeSettingsFolderPath, processNamePrefix);
    }

    private bool IsExistingProcessRunning()
    {
        if (File.Exists(_pidFilePath))
        {
            try
            {
                // Only the first line is parsed. Empty or non-numeric content counts as "not
                // running", as does any exception, for example when no process has that id.
                if (int.TryParse(File.ReadAllLines(_pidFilePath).FirstOrDefault(), out var existingPid))
                {
                    var existingProcess = System.Diagnostics.Process.GetProcessById(existingPid);
                    // The name-prefix check keeps an unrelated process that reused the recorded id
                    // from counting as a running runtime.
                    if (existingProcess.ProcessName.StartsWith(_processNamePrefix))
                    {
                        Logger.Warn("Breeze RT already running (detected via PID file).");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e, "PID file exists but no matching process found.");
                // PID file exists but no matching process found
            }
        }

        return false;
    }

    private void WritePid()
    {
        Logger.Debug($"Starting RT with pid: {_currentPid} using pid file: {_pidFilePath}");

        try
        {
            // Only an IOException triggers the retry below. Other exceptions leave the
            // constructor, so the handler is never created.
            File.WriteAllText(_pidFilePath, _currentPid.ToString());
        }
        catch (IOException e)
        {
            Logger.Warn(e, "Failed to write PID file -- attempting again after delay.");

            // The retry runs 2.5 s later on a continuation that nobody awaits. The constructor
            // returns at once, and a second failure is only logged.
            Task.Delay(2500).ContinueWith(task =>
            {
                try
                {
                    File.WriteAllText(_pidFilePath, _currentPid.ToString());
                }
                catch (Exception e2)
                {
                    Logger.Error(e2, "Retry failed writing PID file.");
                }
            });
        }
    }

    private void CleanUp()
    {
        if (!File.Exists(_pidFilePath)) return;

        try
        {
            // The file is deleted only when its first line equals this process's id. Non-numeric
            // content is left alone without any log entry.
            if (int.TryParse(File.ReadAllLines(_pidFilePath).FirstOrDefault(), out var filePid))
            {
                if (filePid == _currentPid)
                {
                    File.Delete(_pidFilePath);
                    Logger.Debug("PID file cleaned up successfully.");
                }
                else
                {
                    Logger.Warn($"PID file already exists with a non-matching id - this process id: {_currentPid}, from file: {filePid}");
                }
            }
        }
        catch (Exception e)
        {
            Logger.Debug(e, "Failed to delete PID file.");
        }
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless. Cleanup is attempted only once.
        if (!_disposed)
        {
            CleanUp();
            _disposed = true;
        }
    }
}
