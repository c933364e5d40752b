using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.Entry.Measurements;

/// <summary>
/// Copies reference values (identifiers and lab values) from the samples a user drew to the
/// samples found by prediction. Values a sample already has are kept.
/// </summary>
public static class ReferenceValueCopyer
{
    /// <summary>
    /// Takes the values of the drawn sample whose outline holds the sample's centre.
    /// </summary>
    public static void SetClosest(Measurement? measurement, Sample sample)
    {
        if (measurement?.RootSample == null || sample.SpatialObject == null) return;
        var center = sample.SpatialObject.CenterPoint;
        Sample? reference = null;
        measurement.RootSample.ForEverySample(s =>
        {
            if (reference == null && s != sample && s.SamplePath.Paths.Any(p =>
                    SamplePath.CreateGraphicsPath(p).Contains(center.X, center.Y)))
            {
                reference = s;
            }
        });
        if (reference != null) sample.SetValuesIfMissing(reference);
    }

    /// <summary>
    /// After a new prediction, every new sample takes the values of the old sample whose
    /// outlines contain its own; the new root takes those of the old root.
    /// </summary>
    public static void Apply(RtWorkflow workflow, Sample? oldRoot, Sample newRoot)
    {
        if (oldRoot == null) return;
        newRoot.SetValuesIfMissing(oldRoot);
        newRoot.ForEverySample(sample =>
        {
            if (sample == newRoot || sample.SamplePath.Paths.Count == 0) return;
            oldRoot.ForEverySample(old =>
            {
                if (old != oldRoot && old.SamplePath.Paths.Count > 0 && old.Contains(sample))
                {
                    sample.SetValuesIfMissing(old);
                }
            });
        });
    }
}
