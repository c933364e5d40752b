using System.Runtime.InteropServices;

namespace Jallavia.Breeze.Api.Util.Extensions;

public static class ArrayExtensions
{
    /// <summary>
    /// The element at index, or 0 where the array has none (a negative index or one past the end).
    /// </summary>
    public static int GetElementOrZero(this int[] array, int index)
    {
        return index >= 0 && index < array.Length ? array[index] : 0;
    }

    /// <summary>
    /// Fills the bytes as whole 32-bit floats of the given value; trailing bytes that do not make
    /// up a float are left as they are.
    /// </summary>
    public static void FillAsFloat(this byte[] data, float value)
    {
        MemoryMarshal.Cast<byte, float>(data.AsSpan()).Fill(value);
    }
}
