/*
 * Shares one process-wide peak DeviceManager among callers through a reference count. The first
 * GetInstance initialises the library and registers three producer files from the app directory,
 * and every call adds one reference. Each GetInstance needs a matching ReleaseInstance or Dispose.
 * The last release tears everything down and clears the singleton, so a later call builds a fresh
 * one.
 */
using peak;

namespace Jallavia.Hardware.IDS;

public sealed class DeviceManagerHolder : IDisposable
{
    private static readonly Lock LockObject = new();
    private static DeviceManagerHolder? _instance;
    private readonly DeviceManager _deviceManager;
    private int _instanceCount = 0;

    private DeviceManagerHolder()
    {
        Library.Initialize();
        _deviceManager = DeviceManager.Instance();
        _deviceManager.AddProducerLibrary(Path.Join(AppContext.BaseDirectory, "ids_gevgentl.cti"));
        _deviceManager.AddProducerLibrary(Path.Join(AppContext.BaseDirectory, "ids_gevgentlk.cti"));
        _deviceManager.AddProducerLibrary(Path.Join(AppContext.BaseDirectory, "ids_ueyegentl.cti"));
        // Skipping the environment scan limits discovery to the three producers registered above.
        _deviceManager.Update(DeviceManager.UpdatePolicy.DontScanEnvironmentForProducerLibraries);
    }

    public static DeviceManagerHolder GetInstance()
    {
        // An existing holder only gains a reference; the lock keeps a teardown from running in
        // between.
        using (LockObject.EnterScope())
        {
            _instance ??= new DeviceManagerHolder();

            Interlocked.Increment(ref _instance._instanceCount);

            return _instance;
        }
    }

    public DeviceManager DeviceManager => _deviceManager;

    /// <summary>
    /// Comparing 0 with 0 reads the count atomically without changing it.
    /// </summary>
    public int InstanceCount => Interlocked.CompareExchange(ref _instanceCount, 0, 0);

    public void ReleaseInstance()
    {
        if (Interlocked.Decrement(ref _instanceCount) <= 0)
        {
            using (LockObject.EnterScope())
            {
                // Re-checks under the lock because a GetInstance may have added a reference after
                // the decrement. For example, the count drops from 1 to 0, another caller raises
                // it to 1, and teardown is skipped.
                if (Interlocked.CompareExchange(ref _instanceCount, 0, 0) <= 0)
                {
                    _deviceManager.Dispose();
                    Library.Close();
                    _instance = null;
                }
            }
        }
    }

    /// <summary>
    /// Each Dispose releases one reference, so disposing twice releases two.
    /// </summary>
    public void Dispose()
    {
        ReleaseInstance();
    }
}
