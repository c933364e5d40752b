/*
 * Finds the version of the SpecSensor.dll next to the running application and the SDK versions
 * installed under the Dorvolor SDK folders, then compares them to build an update warning.
 * Versions come from text: the DLL's product version and each install folder's name, with
 * separators turned into dots before parsing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Jallavia.Hardware.Dorvolor {
    public class SpecSensorHelper {
        public static System.Version GetVersion() {
            var path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SpecSensor.dll");
            // A product version such as "1-2-3" becomes "1.2.3" and parses to 1.2.3; a missing
            // file or an unparsable string gives null.
            if (File.Exists(path) && System.Version.TryParse(
                    FileVersionInfo.GetVersionInfo(path).ProductVersion.Replace("-", "."), out var version))
                return version;
            return null;
        }

        public static List<System.Version> GetInstalledVersions() {
            var programFilesPath = @"C:\Program Files (x86)\Dorvolor\SDKs";

            var installDirs = new List<string>();
            
            var specSensorPath = Path.Combine(programFilesPath, "SpecSensor");
            var lumoSensorPath = Path.Combine(programFilesPath, "Lumo_Sensor_SDK");
            
            // AllDirectories collects nested folders too, so any subfolder at any depth whose name
            // parses counts as an installed version.
            if (Directory.Exists(specSensorPath))
                installDirs.AddRange(Directory.GetDirectories(specSensorPath, "*", SearchOption.AllDirectories));
            if (Directory.Exists(lumoSensorPath))
                installDirs.AddRange(Directory.GetDirectories(lumoSensorPath, "*", SearchOption.AllDirectories));

            return installDirs.Select(ExtractVersion) // Extract the version segment
                .Where(version => version != null) // Filter out invalid versions
                .OrderByDescending(version => version) // Sort by version descending
                .ToList();
        }

        private static System.Version ExtractVersion(string directoryPath) {
            // A folder named "2_1_0" parses as 2.1.0; names that are not dotted numbers give null
            // and are filtered out by the caller.
            if (System.Version.TryParse(Path.GetFileName(directoryPath).Replace("_", "."), out var result))
                return result;
            return null;
        }

        public static string CheckForVersionWarning(System.Version currentVersion, List<System.Version> installedVersions) {
            // Returns the empty string when there is nothing to compare. For example, current 2.0
            // with installed {2.1, 1.9} gives "LumoSDK=Update available (2.0 -> 2.1)", while
            // current 2.1 gives "".
            if (currentVersion == null || installedVersions == null || installedVersions.Count == 0) return "";
            var max = installedVersions.Max();
            if (currentVersion < max) return $"LumoSDK=Update available ({currentVersion} -> {max})";
            return "";
        }
    }
}
