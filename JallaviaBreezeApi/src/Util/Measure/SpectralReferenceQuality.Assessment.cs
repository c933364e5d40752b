using System.Globalization;
using System.Text;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Measure;

public partial class SpectralReferenceQuality
{
    /// <summary>
    /// Assesses the reference lines: the spread of the lines per band and pixel, its largest
    /// standard error in percent of the mean, and the top 95 % signal per pixel. A value at the
    /// max signal (saturated) makes the reference an Error; an invalid max signal checks nothing.
    /// </summary>
    public SpectralReferenceQuality(List<RawFrame> frames, MaxSignal maxSignal)
    {
        var average = new AverageFrame(frames);
        int rows = average.Rows.Value, columns = average.Columns.Value, count = frames.Count;
        var saturated = false;
        StDevLines = new FloatMatrix(rows, columns);
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < columns; c++)
            {
                float mean = average[r, c], sum = 0;
                foreach (var frame in frames)
                {
                    var value = frame[r, c];
                    saturated |= MaxSignal.Valid(maxSignal) && value >= maxSignal.Value;
                    sum += (value - mean) * (value - mean);
                }
                var stDev = count > 1 ? MathF.Sqrt(sum / (count - 1)) : 0;
                StDevLines[r, c] = stDev;
                if (mean > 0)
                {
                    StdErrLinesMaxPercent = Math.Max(StdErrLinesMaxPercent, stDev / MathF.Sqrt(count) / mean * 100);
                }
            }
        }
        MaxValues = new ReferenceDescriptor.Top95PercentMaxValues(ReferenceDescriptor.CalculateTop95MaxValues(average));
        State = saturated ? ReferenceState.Error : ReferenceState.Ok;
    }

    /// <summary>
    /// State, the top 95 % min, mean, median, max, std and std error, then the largest line
    /// standard error in percent.
    /// </summary>
    public string[] CreateResultFields() =>
    [
        State.ToString(),
        ..new[] { MaxValues.Min, MaxValues.Mean, MaxValues.Median, MaxValues.Max, MaxValues.Std, MaxValues.StdError, StdErrLinesMaxPercent }
            .Select(v => v.ToString(CultureInfo.InvariantCulture))
    ];

    /// <summary>
    /// The quality lines of a reference file's header description.
    /// </summary>
    public StringBuilder CreateDescription() => new StringBuilder()
        .Append("  Reference state = ").Append(State).Append('\n')
        .Append("  Top 95% max = ").Append(MaxValues.Max.ToString(CultureInfo.InvariantCulture)).Append('\n')
        .Append("  Lines std error max % = ").Append(StdErrLinesMaxPercent.ToString(CultureInfo.InvariantCulture));
}
