using Microsoft.Diagnostics.NETCore.Client;

namespace Jallavia.Breeze.Api.Util;

public static class MemoryDiagnostics
{
    public static void ForceGC() => GCUtil.ForceGC();

    /// <summary>
    /// Writes a dump of this process into the temp folder and returns its path.
    /// </summary>
    public static string CreateMemoryDumpFile(DumpType type)
    {
        var file = Path.Combine(Path.GetTempPath(), $"BreezeRuntime_{Environment.ProcessId}_{DateTime.Now:yyyyMMdd_HHmmss}_{type}.dmp");
        new DiagnosticsClient(Environment.ProcessId).WriteDump(type, file);
        return file;
    }
}
