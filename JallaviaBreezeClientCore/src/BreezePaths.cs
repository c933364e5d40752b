using System;
using System.IO;

namespace Jallavia.Breeze.Client.Core
{
    /// <summary>
    /// Per-user files of the maker's applications: under %APPDATA%\Jallavia on Windows and
    /// ~/.jallavia elsewhere. The folders are created when first asked for.
    /// </summary>
    public static class BreezePaths
    {
        public static string JallaviaPath => CreateFolder(OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jallavia")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jallavia"));

        public static string BreezeSettingsFolderPath => CreateFolder(Path.Combine(JallaviaPath, "Breeze"));

        public static string SettingFilePath => Path.Combine(BreezeSettingsFolderPath, "settings.yaml");

        public static string LicenseFilePath => Path.Combine(JallaviaPath, "license.key");

        private static string CreateFolder(string path) => Directory.CreateDirectory(path).FullName;
    }
}
