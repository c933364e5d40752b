namespace Jallavia.Hardware.Device.Util.MemoryManagement;

public static class ArrayHelper
{
    public static byte[] Concat(byte[] first, byte[] second) => [.. first, .. second];

    /// <summary>
    /// Joins the parts into the target when it has exactly their total length, so a buffer sent
    /// per line is reused; otherwise into a new array.
    /// </summary>
    public static byte[] Concat(byte[]? target, params byte[][] parts)
    {
        var length = parts.Sum(part => part.Length);
        var result = target?.Length == length ? target : new byte[length];
        var pos = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, pos);
            pos += part.Length;
        }

        return result;
    }
}
