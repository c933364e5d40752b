/*
 * Holds what the client and server share: the data file with its ring of lines, a companion
 * response file that carries one 8-byte counter, a retrying open helper, and Stop. Stop disposes
 * all four mapped resources, so derived constructors must have set every one of them.
 */
using System.IO.MemoryMappedFiles;
using NLog;
using Jallavia.Hardware.Device.Util;
using Time = Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;

public class MmfBase
{
    protected MemoryMappedFile MmfResponse;
    protected MemoryMappedViewAccessor ResponseAccessor;
    protected MemoryMappedFile MmfData;
    protected MemoryMappedViewStream DataStream;

    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Polling interval used by the derived classes when they wait on line indexes and on the
    /// response counter.
    /// </summary>
    protected static readonly Time SleepInterval = new Time.MilliSeconds(1);

    protected readonly string DataFile;
    protected readonly string ResponseFile;

    public MmfBase(string dataFile)
    {
        DataFile = dataFile;
        ResponseFile = GetResponseFile(dataFile);
    }

    public virtual void Stop()
    {
        Logger.Info("Closing " + GetType().Name);

        MmfResponse.Dispose();
        ResponseAccessor.Dispose();
        MmfData.Dispose();
        DataStream.Dispose();
    }

    protected static void SetFileLength(string file, long length)
    {
        using FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        fs.SetLength(length);
    }

    protected static MemoryMappedFile TryOpenFile(string file, string type, long length, bool openExisting,
        out FileStream fs)
    {
        // Makes up to 25 attempts, 200 ms apart (about 5 s), and only tries once the file exists;
        // an open error is logged and retried, and after the last attempt a timeout exception is
        // thrown.
        for (int i = 0; i < 25; i++)
        {
            if (File.Exists(file))
            {
                try
                {
                    // On Windows the map is looked up by name, which is the file path, so the
                    // other side must already have created a map under that name.
                    if (openExisting)
                    {
                        fs = null;
                        // Named maps are Windows-only; elsewhere the file itself is mapped whole.
                        return OperatingSystem.IsWindows()
                            ? MemoryMappedFile.OpenExisting(file)
                            : MemoryMappedFile.CreateFromFile(file, FileMode.Open);
                    }

                    // The stream is opened read-only but shared for writing, so the other side can
                    // keep updating the file; leaveOpen is true, so the caller owns fs and must
                    // close it.
                    fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return MemoryMappedFile.CreateFromFile(fs, OperatingSystem.IsWindows() ? file : null, length,
                        MemoryMappedFileAccess.Read,
                        HandleInheritability.None, true);
                }
                catch (Exception e)
                {
                    Logger.Warn("Cannot open " + type + ": " + e.Message);
                }
            }

            Thread.Sleep(200);
        }

        throw new Exception("Timeout waiting to connect to " + type + " file");
    }

    public static string GetResponseFile(string dataFile) => dataFile + "_response";
}
