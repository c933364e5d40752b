namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// Reads "[Section]" and "key=value" lines as the Windows profile functions do: names are
/// case-insensitive, values trimmed, lines starting with ';' or '#' are comments.
/// </summary>
public class IniFile(string path)
{
    public bool Exists => File.Exists(path);

    /// <summary>
    /// The first match wins; a missing file, section or key gives an empty string.
    /// </summary>
    public string ReadValue(string section, string key)
    {
        if (!Exists)
        {
            return "";
        }

        var inSection = false;
        foreach (var rawLine in File.ReadLines(path))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inSection = line[1..^1].Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            var split = line.IndexOf('=');
            if (inSection && split > 0 && !line.StartsWith(';') && !line.StartsWith('#')
                && line[..split].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return line[(split + 1)..].Trim();
            }
        }

        return "";
    }
}
