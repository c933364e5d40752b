using System.Runtime.InteropServices;

namespace Jallavia.BreezeDevice.Util;

/// <summary>
/// Winsock is reference counted per process: a native library that calls WSACleanup once too
/// often closes every socket of the process, the runtime's servers included. The hook turns
/// WSACleanup into a no-op that returns success, so the count can only leak, never drop to zero.
/// </summary>
public static partial class Ws2CleanupTrampolineHook
{
    private static readonly byte[] ReturnZero = [0x31, 0xC0, 0xC3]; // xor eax, eax; ret
    private const uint PageExecuteReadWrite = 0x40;
    private static readonly object Gate = new();
    private static bool _initialized;

    public static void Initialize()
    {
        // Only Windows has Winsock: elsewhere there is no WSACleanup to hook.
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture is not (Architecture.X64 or Architecture.X86))
        {
            return;
        }

        lock (Gate)
        {
            if (_initialized)
            {
                return;
            }

            var function = NativeLibrary.GetExport(NativeLibrary.Load("ws2_32.dll"), "WSACleanup");
            if (!VirtualProtect(function, ReturnZero.Length, PageExecuteReadWrite, out var oldProtection))
            {
                throw new InvalidOperationException($"Cannot hook WSACleanup (error {Marshal.GetLastPInvokeError()})");
            }

            Marshal.Copy(ReturnZero, 0, function, ReturnZero.Length);
            VirtualProtect(function, ReturnZero.Length, oldProtection, out _);
            _initialized = true;
        }
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool VirtualProtect(nint address, nint size, uint newProtection, out uint oldProtection);
}
