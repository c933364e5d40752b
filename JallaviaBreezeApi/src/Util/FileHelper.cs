namespace Jallavia.Breeze.Api.Util;

public static partial class FileHelper
{
    public static bool Exists(string? file) => File.Exists(file);

    public static void ThrowIfFileNotExists(string? file, string message)
    {
        if (!File.Exists(file))
        {
            throw new FileNotFoundException(message, file);
        }
    }

    /// <summary>
    /// Copies the folder tree into the target, which is created where missing; existing files are
    /// overwritten.
    /// </summary>
    public static void CopyFilesRecursively(string sourceFolder, string targetFolder)
    {
        foreach (var folder in Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, folder)));
        }

        Directory.CreateDirectory(targetFolder);
        foreach (var file in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, file)), true);
        }
    }

    /// <summary>
    /// A new empty file in the temp folder, deleted again on Dispose.
    /// </summary>
    public static DisposableFile CreateDisposableFile(string prefix, string extension) =>
        new(System.IO.Path.Combine(System.IO.Path.GetTempPath(), prefix + "_" + Guid.NewGuid().ToString("N") + extension));

    public sealed class DisposableFile : IDisposable
    {
        public DisposableFile(string path)
        {
            Path = path;
            File.Create(path).Dispose();
        }

        public string Path { get; }

        public void Dispose() => File.Delete(Path);
    }
}
