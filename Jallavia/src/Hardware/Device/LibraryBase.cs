/*
 * Gives derived classes the kernel32 calls that control where Windows looks for native DLLs, plus
 * the search flags those calls take. SetDefaultDllDirectories takes an OR of the flags.
 * AddDllDirectory returns a cookie, which RemoveDllDirectory takes back to drop the directory
 * again.
 */
using System.Runtime.InteropServices;

namespace Jallavia.Hardware.Device
{
    public abstract class LibraryBase
    {
        // The enumeration type for the controlled search behavior for Kernel32.LoadLibraryEx.
        public const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
        public const uint LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400;
        public const uint LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 0x00000200;
        public const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;
        public const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100;

        // These functions are required to load native Sapera dependencies in a .NET 5 app
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SetDefaultDllDirectories(uint DirectoryFlags);

        /// <summary>
        /// Directories added here are searched when LOAD_LIBRARY_SEARCH_USER_DIRS is in effect.
        /// SetLastError lets callers read the failure code after a zero return.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern int AddDllDirectory(string NewDirectory);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool RemoveDllDirectory(int cookie);
    }
}
