/*
 * Keeps a segmentation's own object modes in step with the tree: a mode switched on or off updates
 * this node's segmentation, then passes to its children.
 */
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Tree.AnalysisTree
{
    public partial class SegmentationNode
    {
        public override void ChangeObjectMode(ObjectMode mode, bool on)
        {
            if (Function is AbstractSegmentation segmentation)
            {
                if (on) segmentation.ObjectModes.Add(mode);
                else segmentation.ObjectModes.Remove(mode);
            }
            base.ChangeObjectMode(mode, on);
        }
    }
}
