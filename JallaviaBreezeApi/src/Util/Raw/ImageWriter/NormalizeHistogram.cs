/*
 * Converts three chosen bands of each frame into bucket indices and counts them in a histogram. It
 * then stretches the stored indices to 0..255 by clipping a percentage of counts at each end. Add
 * calls fill both the per-pixel ushort arrays and the histogram. Normalize derives a minimum and
 * scale per channel and rewrites every array in place, and GetRange reports those limits as
 * fractions. With StrechAll each channel has its own histogram row; otherwise all three share one
 * row.
 */
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw.ImageWriter;

public class NormalizeHistogram
{
    /// <summary>
    /// Has one extra column because indices run from 0 to _bucketSize inclusive.
    /// </summary>
    private readonly int[,]? histogram;
    private readonly float _inverted;
    /// <summary>
    /// _step moves to the next row for each channel (1) or stays on row 0 (0). _size triples the
    /// clip limit when one row counts all three channels.
    /// </summary>
    private readonly int _step;
    private readonly int _size;
    private readonly RgbBands _rgbBands;

    public const double DefaultHistogramPercentage = 0.01;
    public const int DefaultHistogramBucketSize = 10000;
    public const bool DefaultHistogramNormalizeMin = true;
    public const bool DefaultHistogramStrechAll = true;

    private readonly double _histogramPercentage =
        DefaultHistogramPercentage;

    private readonly bool _normalizeMin = DefaultHistogramNormalizeMin;
    private readonly int _bucketSize = DefaultHistogramBucketSize;
    private readonly bool _strechAll = DefaultHistogramStrechAll;

    /// <summary>
    /// Holds one row per channel: [k,0] is the minimum bucket and [k,1] the scale
    /// _bucketSize/(max−min).
    /// </summary>
    private readonly float[,] minInvAbs = new float[3, 2];


    public NormalizeHistogram(ImageHistogram? settings, RgbBands rgbBands, MaxSignal maxSignal)
    {
        if (settings != null)
        {
            _histogramPercentage = settings.Percentage;
            _normalizeMin = settings.NormalizeMin;
            _bucketSize = settings.BucketSize;
            _strechAll = settings.StrechAll;
        }

        _rgbBands = rgbBands;
        _inverted = maxSignal.Inverted();

        if (_strechAll)
        {
            histogram = new int[3, _bucketSize + 1];
            _step = 1;
            _size = 1;
        }
        else
        {
            histogram = new int[1, _bucketSize + 1];
            _step = 0;
            _size = 3;
        }
    }

    public ushort[,] Add(Frame frame, int pStart, int pEnd, int[]? segRow = null)
    {
        var data = new ushort[(pEnd - pStart), 3];
        Add(data, frame, pStart, pEnd, segRow);
        return data;
    }

    public void Add(ushort[,] data, Frame frame, int pStart, int pEnd, int[]? segRow = null)
    {
        // A three-row frame is read by channel index directly; any other frame goes through the
        // chosen RGB band numbers.
        var isRgb = frame.Rows.Value == 3;

        for (var p = pStart; p < pEnd; p++)
        {
            var j = p - pStart;
            var h = 0;

            // segRow is read at p + 1, so it needs pEnd + 1 entries. Skipped pixels are neither
            // written nor counted, so they keep the array's earlier value, which is zero for a new
            // array.
            if (segRow != null && segRow[p + 1] == 0)
            {
                continue;
            }

            for (var k = 0; k < 3; k++)
            {
                var value = frame.GetReferenceValue(isRgb ? k : _rgbBands[k], p) * _inverted;
                // The scaled value is clamped to 0.._bucketSize and truncated; for example, 0.4237
                // with 10000 buckets gives 4237.
                var histI = (ushort)Math.Max(0, Math.Min(_bucketSize, value * _bucketSize));
                data[j, k] = histI;
                histogram![h, histI]++;
                h += _step;
            }
        }
    }

    /// <summary>
    /// Counts rows that already hold bucket indices, without reading any frame.
    /// </summary>
    public void Add(ushort[,] data)
    {
        var pMax = data.GetLength(0);

        for (var p = 0; p < pMax; p++)
        {
            var h = 0;
            for (var k = 0; k < 3; k++)
            {
                var histI = data[p, k];
                histogram![h, histI]++;
                h += _step;
            }
        }
    }

    public void Normalize(List<ushort[,]> dataList, int pixelWidth)
    {
        CalculateMinInvAbs(dataList, pixelWidth);

        var histogramSize = 255f / _bucketSize;

        var min0 = minInvAbs[0, 0];
        var invAbs0 = minInvAbs[0, 1];
        var min1 = minInvAbs[1, 0];
        var invAbs1 = minInvAbs[1, 1];
        var min2 = minInvAbs[2, 0];
        var invAbs2 = minInvAbs[2, 1];

        // Each array is rewritten by a single iteration. For example, min 1000, scale 1.25 and
        // bucket 5000 give (4000·1.25)·255/10000 = 127.5, which is stored as 127.
        Parallel.ForEach(dataList,
            data =>
            {
                var pMax = data.GetLength(0);
                for (var p = 0; p < pMax; p++)
                {
                    data[p, 0] = (ushort)(Math.Max(0, Math.Min(_bucketSize, (data[p, 0] - min0) * invAbs0)) *
                                          histogramSize);
                    data[p, 1] = (ushort)(Math.Max(0, Math.Min(_bucketSize, (data[p, 1] - min1) * invAbs1)) *
                                          histogramSize);
                    data[p, 2] = (ushort)(Math.Max(0, Math.Min(_bucketSize, (data[p, 2] - min2) * invAbs2)) *
                                          histogramSize);
                }
            });
    }

    private void CalculateMinInvAbs(List<ushort[,]> dataList, int pixelWidth)
    {
        var lines = dataList.Count;
        var pixels = pixelWidth;

        // This is the number of counts to clip at each end; for example, 1000 lines × 640 pixels ×
        // 0.01 × 1 = 6400. With no lines it is 0, so min becomes bucket 0 and max becomes the last
        // bucket.
        var histogramLimit = (int)(lines * pixels * _histogramPercentage * _size);
        float maxF;
        int histogramLength = histogram!.GetLength(1);

        for (var h = 0; h < histogram!.GetLength(0); h++)
        {
            var min = 0;
            var max = 0;

            if (_normalizeMin)
            {
                var n = 0;
                for (var i = 0; i < histogramLength; i++)
                {
                    // Finds the lowest bucket where the running count from the bottom reaches the
                    // limit. With _normalizeMin off, the minimum stays 0.
                    if ((n += histogram[h, i]) >= histogramLimit)
                    {
                        min = i;
                        break;
                    }
                }
            }

            var m = 0;
            for (var i = histogramLength - 1; i >= 0; i--)
            {
                // Finds the highest bucket where the running count from the top reaches the limit.
                if ((m += histogram[h, i]) >= histogramLimit)
                {
                    max = i;
                    break;
                }
            }

            minInvAbs[h, 0] = (float)min;
            maxF = (float)(max - min);
            minInvAbs[h, 1] = _bucketSize / maxF;
        }

        // When all channels share one row, all three channels get the same limits.
        if (histogram.GetLength(0) == 1)
        {
            for (var k = 1; k < 3; k++)
            {
                minInvAbs[k, 0] = minInvAbs[0, 0];
                minInvAbs[k, 1] = minInvAbs[0, 1];
            }
        }
    }

    public void Clear()
    {
        Array.Clear(histogram!, 0, histogram!.Length);
    }

    public RgbBands RgbBands => _rgbBands;

    /// <summary>
    /// Returns min and max per channel as fractions, since min + _bucketSize/scale equals max. For
    /// example, min 1000 and scale 1.25 give 0.1 and 0.9. The values are meaningful only after
    /// Normalize.
    /// </summary>
    public float[] GetRange()
    {
        var range = new float[6];

        var j = 0;
        for (var i = 0; i < 3; i++)
        {
            var min = minInvAbs[i, 0];
            range[j] = min / _bucketSize;
            range[j + 1] = (min + _bucketSize / minInvAbs[i, 1]) / _bucketSize;
            j += 2;
        }

        return range;
    }
}
