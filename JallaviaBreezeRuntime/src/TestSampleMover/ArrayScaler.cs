/*
 * Scales sample arrays of byte, short or float by a positive integration factor, clamping each
 * result to a signal ceiling. The generic ScaleArray picks a branch by element type, fills a
 * caller-owned copy buffer and returns that buffer. Work is split into index ranges processed in
 * parallel, and the float branch uses SIMD vectors with a scalar tail. The non-generic overload
 * dispatches an untyped Array to the generic method and passes the possibly reallocated buffer
 * back through its ref parameter. A factor that resolves to 1 skips all work and returns the
 * source array itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Jallavia.Breeze.Runtime.TestSampleMover;

public static class ArrayScaler
{
    /// <summary>
    /// Used by the scalar paths so that NaN and negatives become 0 and anything above the ceiling,
    /// including +Infinity, becomes the ceiling.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float ClampUpper(float v, float upper)
    {
        // Handles NaN, negative, and > upper values
        if (float.IsNaN(v) || v < 0f)   return 0f;
        if (float.IsPositiveInfinity(v) || v > upper) return upper;
        return v;
    }

    /// <summary>
    /// Scales an array up to the specified maximum value using multithreading and platform vectorization
    /// where possible. Integration factors other than 1 multiply values and clamp to maxSignal (or type max when signal not set).
    /// </summary>
    public static T[] ScaleArray<T>(T[] source, float integrationFactor, float maxSignal, ref T[] copyBuffer) where T : struct
    {

        // A NaN, infinite, zero or negative factor is treated as 1, so it leaves the data
        // unchanged.
        float factor = float.IsFinite(integrationFactor) && integrationFactor > 0f ? integrationFactor : 1f;
        if (Math.Abs(factor - 1f) < float.Epsilon)
        {
            // The caller gets the source array itself rather than a copy, and copyBuffer is not
            // touched; this happens for any T, even ones the branches below would reject.
            return source;
        }

        // The buffer is reused across calls and reallocated only when missing or of a different
        // length, so the returned array is overwritten by the next call.
        if (copyBuffer is null || copyBuffer.Length != source.Length)
        {
            copyBuffer = new T[source.Length];
        }

        if (typeof(T) == typeof(byte))
        {
            byte[] byteSource = (byte[])(object)source;
            byte[] byteCopy = (byte[])(object)copyBuffer;
            // Without a usable maxSignal the ceiling is 255, and a larger maxSignal is still
            // capped at 255.
            float byteMaxSignalF = float.IsFinite(maxSignal) && maxSignal > 0f ? maxSignal : byte.MaxValue;
            float byteUpper = MathF.Min(byteMaxSignalF, byte.MaxValue);

            // Each range works on its own slice, so writes from different ranges never overlap.
            if (byteSource.Length > 0)
            Parallel.ForEach(
                Partitioner.Create(0, byteSource.Length),
                range =>
                {
                    unsafe
                    {
                        fixed (byte* src = byteSource, dst = byteCopy)
                        {
                            byte* s = src + range.Item1;
                            byte* d = dst + range.Item1;
                            for (int i = range.Item1; i < range.Item2; i++)
                            {
                                // For example, 10 × 2.25 = 22.5, which rounds to 23, and 200 × 1.5
                                // = 300, which clamps to 255.
                                float v = *s * factor;
                                v = ClampUpper(v, byteUpper);
                                *d = (byte)(v + 0.5f); // round-to-nearest; safe since <= 255
                                s++; d++;
                            }
                        }
                    }
                });
            return (T[])(object)byteCopy;
        }
        else if (typeof(T) == typeof(short))
        {
            short[] shortSource = (short[])(object)source;
            short[] shortCopy = (short[])(object)copyBuffer;
            // Samples are treated as unsigned 16-bit, so the default and maximum ceiling is 65535,
            // not short.MaxValue.
            float shortMaxSignalF = float.IsFinite(maxSignal) && maxSignal > 0f ? maxSignal : ushort.MaxValue;
            float shortUpper = MathF.Min(shortMaxSignalF, ushort.MaxValue);

            if (shortSource.Length > 0)
            Parallel.ForEach(
                Partitioner.Create(0, shortSource.Length),
                range =>
                {
                    unsafe
                    {
                        fixed (short* src = shortSource, dst = shortCopy)
                        {
                            short* s = src + range.Item1;
                            short* d = dst + range.Item1;
                            for (int i = range.Item1; i < range.Item2; i++)
                            {
                                // The bits are read as ushort, so a stored -1 counts as 65535 and
                                // 0x8000 counts as 32768; 32768 × 2 clamps to 65535, which is
                                // stored back as the short bit pattern -1.
                                float v = (ushort)(*s) * factor;
                                v = ClampUpper(v, shortUpper);
                                *d = (short)((ushort)(v + 0.5f));
                                s++; d++;
                            }
                        }
                    }
                });
            return (T[])(object)shortCopy;
        }
        else if (typeof(T) == typeof(float))
        {
            float[] floatSource = (float[])(object)source;
            float[] floatCopy = (float[])(object)copyBuffer;
            float floatMaxSignalF = float.IsFinite(maxSignal) && maxSignal > 0f ? maxSignal : float.MaxValue;
            float floatUpper = MathF.Min(floatMaxSignalF, float.MaxValue);

            if (floatSource.Length > 0)
            Parallel.ForEach(
                Partitioner.Create(0, floatSource.Length),
                range =>
                {
                    int i = range.Item1;
                    int end = range.Item2;
                    
                    // Use SIMD
                    if (Vector.IsHardwareAccelerated)
                    {
                        int vecSize = Vector<float>.Count;
                        // Rounds the range down to whole vectors: for range 3..20 with 8 lanes, 20
                        // - (17 % 8) = 19, so vectors start at 3 and 11 and index 19 goes to the
                        // scalar loop.
                        int simdEnd = end - (end - i) % vecSize;

                        var upper = new Vector<float>(floatUpper);
                        var zero  = Vector<float>.Zero;
                        var f     = new Vector<float>(factor);

                        while (i < simdEnd)
                        {
                            var vec = new Vector<float>(floatSource, i) * f;
                            // Vector clamping does the upper bound first and then the lower bound,
                            // matching ClampUpper for finite values.
                            vec = Vector.Min(vec, upper);          // clamp > upper
                            vec = Vector.Max(vec, zero);           // clamp < 0
                            vec.CopyTo(floatCopy, i);
                            i += vecSize;
                        }
                    }

                    // Scalar tail (and fallback when SIMD not available)
                    for (; i < end; i++)
                    {
                        float v = floatSource[i] * factor;
                        v = ClampUpper(v, floatUpper);
                        floatCopy[i] = v;
                    }
                });
            return (T[])(object)floatCopy;
        }
        else
        {
            throw new ArgumentException("Unsupported type. Only byte, short, and float are supported.");
        }
    }

    /// <summary>
    /// A copyBuffer of a different element type casts to null, which makes the generic method
    /// allocate a new buffer of the right type. When the factor resolves to 1, the generic call
    /// returns early and copyBuffer is replaced by that cast result, which may be null.
    /// </summary>
    public static Array ScaleArray(Array source, float integrationFactor, float maxSignal, ref Array copyBuffer)
    {
        if (source is byte[] byteSource)
        {
            byte[]? buffer = copyBuffer as byte[];
            var result = ScaleArray(byteSource, integrationFactor, maxSignal, ref buffer);
            copyBuffer = buffer!;
            return result;
        }
        else if (source is short[] shortSource)
        {
            short[]? buffer = copyBuffer as short[];
            var result = ScaleArray(shortSource, integrationFactor, maxSignal, ref buffer);
            copyBuffer = buffer!;
            return result;
        }
        else if (source is float[] floatSource)
        {
            float[]? buffer = copyBuffer as float[];
            var result = ScaleArray(floatSource, integrationFactor, maxSignal, ref buffer);
            copyBuffer = buffer!;
            return result;
        }
        else
        {
            throw new ArgumentException("Unsupported array type. Only byte[], short[], and float[] are supported.");
        }
    }
}
