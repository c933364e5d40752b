/*
 * Works out the workspace root folder once, while constructing the base WorkspacePath. If the ini
 * file is not yet in the settings folder, it first tries to migrate an old settings folder from
 * the user profile. A non-null RootFolder in the settings file takes priority; otherwise the path
 * is the line after "ROOTPATH" in the ini file. When neither source exists, it throws
 * WorkspaceInformationException. Migration copies the old folder, renames the key and id files,
 * seeds the settings file from the ini path, and writes a marker file so that it runs only once.
 */
using System.IO;
using System.Text;
using NLog;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Client.Core;

namespace Jallavia.Breeze.Runtime.Workspace;

public class JallaviaWorkspacePath : WorkspacePath
{
    public JallaviaWorkspacePath() : base(GetWorkspacePathFromSettingsFile())
    {
    }

    public override void PrintWorkspacePath()
    {
        Logger.Info("Default from Breeze desktop: (\"" + base.WsPath + "\")");
    }

    private static string GetWorkspacePathFromSettingsFile()
    {
        // Migration is attempted only while the ini file is absent from the new settings folder.
        if (!File.Exists(EvinceIniFilePath))
        {
            MigrateSettingsDirectory();
        }

        if (File.Exists(BreezePaths.SettingFilePath))
        {
            string wsPath = BreezeSettings.GetSettings().RootFolder;
            if (wsPath != null)
            {
                return wsPath;
            }
        }

        // Checked again because migration may have just copied the ini file into place.
        if (!File.Exists(EvinceIniFilePath))
        {
            throw new WorkspaceInformationException(
                "No workspace found. Please start Breeze Desktop and then try again");
        }

        string path = ReadPathFromEvinceIniFile();
        return path;
    }

    private static string ReadPathFromEvinceIniFile()
    {
        // Read as Latin-1.
        using (StreamReader sr = new StreamReader(EvinceIniFilePath, Encoding.Latin1))
        {
            while (!sr.EndOfStream)
            {
                // A match needs the whole line to equal "ROOTPATH" exactly, with no trimming and
                // the same case. The path is the next line, or null if the marker is the last
                // line.
                if (sr.ReadLine() != "ROOTPATH")
                {
                    continue;
                }

                string path = sr.ReadLine();
                return path;
            }

            // Reached when no line matches, including for an empty file.
            throw new WorkspaceInformationException(
                "No workspace found. Please start Breeze Desktop and then try again");
        }
    }

    public static string EvinceIniFilePath => Path.Combine(BreezePaths.JallaviaPath, "evince.ini");

    private static string EvincePathOld => Path.Combine(
        System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Evince");

    private static void MigrateSettingsDirectory()
    {
        string oldFolder = EvincePathOld;
        string movedFile = Path.Combine(BreezePaths.JallaviaPath, ".moved");
        // The ".moved" marker in the new folder stops a second migration even if the old folder
        // still exists.
        if (Directory.Exists(oldFolder) && !File.Exists(movedFile))
        {
            string newFolder = BreezePaths.JallaviaPath;
            Logger.Info("Migrating old directory: " + oldFolder + " to " + newFolder);
#pragma warning disable IL3000
            FileHelper.CopyFilesRecursively(oldFolder, newFolder);
#pragma warning restore IL3000
            // The copied files are renamed afterwards. File.Move throws if the target name already
            // exists.
            var keyFile = Path.Combine(newFolder, "evince.key");
            if (File.Exists(keyFile))
            {
                File.Move(keyFile, Path.Combine(newFolder, "license.key"));
            }

            var idFile = Path.Combine(newFolder, "evince.id");
            if (File.Exists(idFile))
            {
                File.Move(idFile, Path.Combine(newFolder, "license.id"));
            }

            var iniFile = Path.Combine(newFolder, "evince.ini");
            // The settings file is only seeded when none exists yet, so an existing RootFolder is
            // never overwritten.
            if (File.Exists(iniFile) && !File.Exists(BreezePaths.SettingFilePath))
            {
                Logger.Info("Migrating parts of: " + iniFile + " to " + BreezePaths.SettingFilePath);
                // This path under the user profile is the fallback when the copied ini file has no
                // ROOTPATH line.
                string wsPath = Path.Combine(System.Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile), "Breeze");
                try
                {
                    // This reads the same file as iniFile, because both paths resolve to
                    // evince.ini in the new folder.
                    wsPath = ReadPathFromEvinceIniFile();
                }
                catch (WorkspaceInformationException)
                {
                    // ignored, use default
                }

                BreezeSettings.SetSettings(new BreezeSettings.Settings
                {
                    RootFolder = wsPath
                });
            }

            // Mark folder as migrated to avoid a new migration after the user moved the settings folder manually
            File.WriteAllLines(movedFile, ["Breeze"]);
        }
    }
}
