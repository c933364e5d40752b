using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.Entry.Tree.AnalysisTree
{
    /// <summary>
    /// A node whose function finds objects. Its children are its ports; the nodes below a port
    /// work on the objects the segmentation found.
    /// </summary>
    public partial class SegmentationNode : FunctionTreeNodeWithId
    {
        /// <summary>
        /// The first port; a segmentation without ports has none and this throws.
        /// </summary>
        public FunctionTreeNode GetDefaultPort() => ChildList[0];

        /// <summary>
        /// The nearest segmentation above the node, null when there is none.
        /// </summary>
        public static SegmentationNode? ParentSegmentationNode(FunctionTreeNode node)
        {
            for (var parent = node.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is SegmentationNode segmentation) return segmentation;
            }
            return null;
        }

        /// <summary>
        /// The port the node sits under, or the root when it is under no segmentation.
        /// </summary>
        public static FunctionTreeNode GetFirstSegmentationPortOrRoot(FunctionTreeNode node)
        {
            while (node.Parent != null && node.Parent is not SegmentationNode)
            {
                node = node.Parent;
            }
            return node;
        }

        /// <summary>
        /// The node the objects of the level hang under: the root for level 0, for each further
        /// level the default port of the first segmentation below (depth first).
        /// </summary>
        public static FunctionTreeNode GetSegmentationNode(FunctionTreeNode root, int segmentationLevel)
        {
            var node = root;
            for (var level = 0; level < segmentationLevel; level++)
            {
                var segmentation = FirstSegmentation(node) ??
                                   throw new ErrorHandling.CodedException(ErrorHandling.CodedMessage.ParameterError,
                                       "The workflow has no segmentation level " + segmentationLevel);
                node = segmentation.GetDefaultPort();
            }
            return node;
        }

        private static SegmentationNode? FirstSegmentation(FunctionTreeNode node)
        {
            foreach (var child in node.ChildList)
            {
                if (child is SegmentationNode segmentation) return segmentation;
                var found = FirstSegmentation(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
