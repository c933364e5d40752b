using Jallavia.Breeze.Api.Entry.Measurements;

namespace Jallavia.Breeze.Api.Util;

public static partial class FileHelper
{
    /// <summary>
    /// Copies the files of the measurement folder itself, not its subfolders, so a target inside
    /// that folder is not copied into itself.
    /// </summary>
    public static void CopyToFolder(Measurement measurement, string targetFolder, bool overwrite)
    {
        Directory.CreateDirectory(targetFolder);
        foreach (var file in Directory.GetFiles(measurement.Folder))
        {
            File.Copy(file, Path.Combine(targetFolder, Path.GetFileName(file)), overwrite);
        }
    }
}
