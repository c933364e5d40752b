using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Samples;

public partial class SamplePool
{
    /// <summary>
    /// Gives the objects of the sample tree back to the pools of their segmentations and empties
    /// the tree.
    /// </summary>
    public void Release(Sample root)
    {
        root.ForEverySample(sample =>
        {
            if (sample.SpatialObject is IdentifiedObject obj && sample.SegmentationId != null)
            {
                Get(sample.SegmentationId).Return(obj);
            }
        });
        root.CleanUp();
    }
}
