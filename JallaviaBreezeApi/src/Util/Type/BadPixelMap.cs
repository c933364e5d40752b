using System.Numerics;
using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// The bad pixels of a camera frame, read from a frame of the same size in which every non-zero
/// value marks a bad pixel. Apply replaces each bad pixel of a frame buffer (band after band, as
/// the frame is laid out) with a distance weighted interpolation of the nearest good pixels above
/// and below it, as RefFrame.ApplyBadPixels does for references.
/// </summary>
public class BadPixelMap
{
    private readonly int _frameSize;
    private readonly List<(int Index, int Up, int Down, int WeightUp, int WeightDown)> _badPixels = [];

    public BadPixelMap(RawFrame frame)
    {
        var rows = frame.Rows.Value;
        var columns = frame.Columns.Value;
        _frameSize = rows * columns;
        for (var w = 0; w < rows; w++)
        {
            for (var p = 0; p < columns; p++)
            {
                if (frame[w, p] == 0) continue;

                var up = w - 1;
                while (up >= 0 && frame[up, p] != 0) up--;
                var down = w + 1;
                while (down < rows && frame[down, p] != 0) down++;

                // A column without any good pixel is left as it is; with a good pixel on one side
                // only, that pixel is copied.
                if (up < 0 && down >= rows) continue;
                if (up < 0) up = down;
                if (down >= rows) down = up;

                // Each side is weighted by the other side's distance, so the closer one counts more.
                _badPixels.Add((w * columns + p, up * columns + p, down * columns + p,
                    up == down ? 1 : down - w, up == down ? 1 : w - up));
            }
        }
    }

    /// <summary>
    /// The sample size follows from the buffer: 1 byte, 2 (16-bit unsigned), 4 (float) or 8
    /// (double) bytes per pixel.
    /// </summary>
    public void Apply(ref DataBuffer buffer)
    {
        var data = buffer.Data.AsSpan(buffer.DataStart, buffer.DataSize);
        switch (buffer.DataSize / _frameSize)
        {
            case 1: Interpolate(data); break;
            case 2: Interpolate(MemoryMarshal.Cast<byte, ushort>(data)); break;
            case 4: Interpolate(MemoryMarshal.Cast<byte, float>(data)); break;
            case 8: Interpolate(MemoryMarshal.Cast<byte, double>(data)); break;
            default:
                throw new ArgumentException($"A buffer of {buffer.DataSize} bytes does not hold a frame of {_frameSize} pixels");
        }
    }

    private void Interpolate<T>(Span<T> samples) where T : INumber<T>
    {
        foreach (var (index, up, down, weightUp, weightDown) in _badPixels)
        {
            var value = (double.CreateTruncating(samples[up]) * weightUp + double.CreateTruncating(samples[down]) * weightDown)
                        / (weightUp + weightDown);
            samples[index] = T.CreateSaturating(value);
        }
    }
}
