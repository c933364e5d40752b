using System.Runtime;

namespace Jallavia.Breeze.Api.Util;

public static class GCUtil
{
    /// <summary>
    /// A full blocking collection that also compacts the large object heap, where frame buffers
    /// live, and collects what the finalizers released.
    /// </summary>
    public static void ForceGC()
    {
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        GC.WaitForPendingFinalizers();
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
    }
}
