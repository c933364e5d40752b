/*
 * Keeps one process-wide FTIRCameraManager behind a singleton holder whose constructor is private.
 * A single static lock guards creating the holder, creating the manager on first use, and
 * disposing it. Callers go through Instance and then CameraManager, and Dispose releases the
 * manager at most once.
 */
using zalnetia;

namespace Jallavia.Hardware.ZalneTia;

/// <summary>
/// Singleton that holds FTIRCameraManager.
/// </summary>
public class FTIRCameraManagerHolder : IDisposable
{
    private static FTIRCameraManagerHolder? _instance;
    private static readonly Lock Lock = new();
    private bool _disposed;

    private FTIRCameraManager? _cameraManager;

    public FTIRCameraManager CameraManager
    {
        get
        {
            // The unlocked read is the fast path. Only a caller that sees null takes the lock, and
            // ??= checks again inside it, so two racing callers still create one manager. After
            // Dispose clears the field, the next read builds a new manager.
            if (_cameraManager != null)
                return _cameraManager;

            lock (Lock)
            {
                return _cameraManager ??= new FTIRCameraManager();
            }
        }
    }


    private FTIRCameraManagerHolder()
    {
    }

    public static FTIRCameraManagerHolder Instance
    {
        get
        {
            lock (Lock)
            {
                return _instance ??= new FTIRCameraManagerHolder();
            }
        }
    }

    public void Dispose()
    {
        // Prevent this from being called multiple times
        if (_disposed)
            return;

        lock (Lock)
        {
            if (_disposed)
                return;

            // The flag is set under the lock before disposal, so a caller that slipped past the
            // unlocked check returns at the second check.
            _disposed = true;

            // Dispose _cameraManager if it exists.
            if (_cameraManager != null)
            {
                _cameraManager.Dispose();
                _cameraManager = null;
            }
        }
    }
}
