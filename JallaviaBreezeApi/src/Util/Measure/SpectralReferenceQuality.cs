/*
 * Groups quality data for a spectral reference: a float matrix, a percentage, top-95-percent
 * maximum values, a state, and optional edges, with a nested per-pixel record.
 */
using System.ComponentModel.DataAnnotations;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.Util.Measure;

public partial class SpectralReferenceQuality
{
    [Required]
    public FloatMatrix StDevLines { get; private set; }
    [Required]
    public float StdErrLinesMaxPercent { get; private set; }
    [Required]
    public ReferenceDescriptor.Top95PercentMaxValues MaxValues { get; private set; }
    [Required]
    public ReferenceState State { get; private set; }
    /// <summary>
    /// Get-only and virtual, so it is set only in a constructor or supplied by an override.
    /// </summary>
    public virtual string Message { get; }
    public int[]? Edges { get; private set; }

    /// <summary>
    /// Primary-constructor arguments seed the init-only properties, which an object initializer can
    /// still replace.
    /// </summary>
    public class PixelQuality(float []? Top95Percent, int[]? NumberSaturated )
    {
        
        [Required]
        public float []? Top95Percent { get; init; } = Top95Percent;
        [Required]
        public int[]? NumberSaturated { get; init; } = NumberSaturated;
    }
}
