/*
 * Parses the whole file in the constructor into one table of trimmed keys to values, and the three
 * lookups only read that table afterwards.
 */
namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Reads the "key = value" lines of an ENVI header. Keys are compared without case, and a value in
/// braces may run over several lines.
/// </summary>
public class RtHdrParser
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public RtHdrParser(string file)
    {
        using var reader = new StreamReader(file);
        if (reader.ReadLine()?.Trim() != "ENVI")
        {
            throw new InvalidDataException("Not an ENVI header: " + file);
        }

        while (reader.ReadLine() is { } line)
        {
            var split = line.IndexOf('=');
            if (split < 0)
            {
                continue;
            }

            var value = line[(split + 1)..].Trim();
            if (value.StartsWith('{'))
            {
                // Joins the following lines with newlines until one holds '}', so "{400," then
                // "500}" becomes "{400,\n500}"; reaching the end of the file first throws.
                while (!value.Contains('}'))
                {
                    value += "\n" + (reader.ReadLine() ?? throw new EndOfStreamException("Unclosed value in " + file));
                }

                // Keeps the text between the first '{' and the last '}' and drops anything after
                // it.
                value = value[1..value.LastIndexOf('}')];
            }

            // A repeated key overwrites the earlier value.
            _values[line[..split].Trim()] = value;
        }
    }

    public bool Contains(string key) => _values.ContainsKey(key);

    public string? GetValue(string key) => _values.GetValueOrDefault(key);

    /// <summary>
    /// Unlike GetValue, this throws for an absent key. Empty entries are dropped, so "{}" gives no
    /// items.
    /// </summary>
    public string[] GetArray(string key) =>
        _values[key].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
