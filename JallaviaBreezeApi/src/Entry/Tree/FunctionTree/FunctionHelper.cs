/*
 * Keeps a fixed registry of function-info objects and turns them into function tree nodes. The
 * registry is built once, when the class is initialized, by filling a pre-sized list in a set
 * order. CreateNew takes an info object the caller already holds, while CreateDefaultFunction
 * searches the registry by name and builds the node from the first match. Neither public method
 * changes the registry after it is built.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    public static class FunctionHelper
    {
        /// <summary>
        /// Built once by CreateInfoList during class initialization and only read afterwards. If
        /// any constructor in CreateInfoList throws, the type initializer fails, and every later
        /// use of this class fails with a TypeInitializationException.
        /// </summary>
        private static readonly IList<AbstractBreezeFunctionInfo> Functions = CreateInfoList();
        /// <summary>
        /// Builds the node from the info object first and then attaches a new function to it, so
        /// the node and its function come from two separate factory calls on the same info.
        /// </summary>
        public static FunctionTreeNode CreateNew(AbstractBreezeFunctionInfo functionInfo)
        {
            // The node must exist before the Function property can be assigned on the next line.
            var functionTreeNode = functionInfo.CreateNode();
            functionTreeNode.Function = functionInfo.CreateFunction();
            return functionTreeNode;
        }

        /// <summary>
        /// Looks up a registry entry by name and returns a fresh node for it. Nothing is cached, so
        /// each call creates a new function and node. An unknown, null or empty name raises an
        /// exception instead of returning null.
        /// </summary>
        public static FunctionTreeNode CreateDefaultFunction(string functionType)
        {
            // Null and empty names skip the search. With null, the ?. operator yields a null int,
            // and null > 0 is false. With an empty string, 0 > 0 is false. Both cases fall through
            // to the throw below.
            if (functionType?.Length > 0)
            {
                // Entries are checked in list order, so if two entries share a name ignoring case,
                // the one placed earlier in CreateInfoList always wins.
                foreach (var function in Functions)
                {
                    // The comparison uses the current culture and ignores case, so "abc" and "ABC"
                    // match. Because the culture decides the casing rules, a match can depend on
                    // the culture of the thread making the call.
                    if (function.Name.Equals(functionType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Here the node is made from the newly created function object, not from
                        // the info object as in CreateNew.
                        return function.CreateFunction().CreateNode();
                    }
                }
            }

            // Reached both when no entry's name matches and when the name is null or empty. A null
            // name adds nothing after the colon, because string concatenation treats null as
            // empty.
            throw new Exception("Cannot find function of type: " + functionType);
        }

        /// <summary>
        /// Fills a list of exactly size entries by writing straight into its backing array. The
        /// order of the writes decides both the list order and which entry wins a duplicate-name
        /// lookup.
        /// </summary>
        private static List<AbstractBreezeFunctionInfo> CreateInfoList()
        {
            // Must equal the number of assignments below. There are 73 assignments now, filling
            // indices 0 to 72. One assignment too many throws IndexOutOfRangeException on the
            // span. Too few leaves null slots at the end, and CreateDefaultFunction would then
            // fail with a NullReferenceException on Name when its search reaches them.
            var size = 73;
            // Passing size as the capacity makes the backing array large enough for SetCount to
            // expose all the slots without growing.
            var list = new List<AbstractBreezeFunctionInfo>(size);
            // Raises Count to size, filling every slot with null, so the span on the next line
            // covers all 73 slots rather than none.
            CollectionsMarshal.SetCount(list, size);
            // The span views the list's current backing array, so writes through it land in the
            // list itself. It stays valid only while the list is not resized, which is why nothing
            // is added to the list while the span is in use.
            var span = CollectionsMarshal.AsSpan(list);
            // Each assignment is followed by an increment, so index always names the next empty
            // slot. The first entry goes to slot 0.
            var index = 0;
            // To add a new entry, append another assignment and increment pair, and raise size by
            // one to match.
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Model.PlsPredQuantificationDescriptor.PlsPredQuantificationDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Model.PlsPredClassificationDescriptor.PlsPredClassificationDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.PlsPredSpatialDescriptor.PlsPredSpatialDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.PlsPredDistributionDescriptor.PlsPredDistributionDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.IntensitySegmentation.IntensitySegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Model.ModelSegmentation.ModelSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.ChildDistributionDescriptor.ChildDistributionDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.HorizontalIntervalSegmentation.HorizontalIntervalSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.StructureSegmentation.StructureSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.CountEntryByClassDescriptor.CountEntryByClassDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.AreaByClassDescriptor.AreaByClassDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.GridInsetsSegmentation.GridInsetsSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.CoordinateSegmentation.CoordinateSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Summary.CountEntryDescriptor.CountEntryDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Summary.CountSamplesDescriptor.CountSamplesDescriptorInfo();
            ++index;
            // Each entry is a fresh instance created here and shared by all lookups for the life
            // of the process.
            span[index] = new Jallavia.Breeze.Api.Entry.Tree.EvaluateTree.impl.NoneEvaluate.NoneEvaluateInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.ReferenceDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Summary.SummaryDescriptor.SummaryDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Summary.UniqueIdDescriptor.UniqueIdDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DefaultSegmentationPort.DefaultSegmentationPortInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.SpatialDescriptor.SpatialDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Model.PlsPredClassificationAreaDescriptor.PlsPredClassificationAreaDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression.ExpressionClassificationDescriptor.ExpressionClassificationDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression.ExpressionUpdateClassificationDescriptor.ExpressionUpdateClassificationDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Model.ModelExpressionSegmentation.ModelExpressionSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.ConstrainedSpectralUnmixerDescriptor.ConstrainedSpectralUnmixerDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.ConstrainedSpectralUnmixerSegmentation.ConstrainedSpectralUnmixerSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.ManualSegmentation.ManualSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.RepresentativeSegmentation.RepresentativeSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.FunctionDescriptor.FunctionDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.PythonScriptDescriptor.PythonScriptDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.PythonScriptSegmentation.PythonScriptSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.PixelClassSegmentation.PixelClassSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Action.WebserviceAction.WebserviceActionInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Action.WhiteReferenceAction.WhiteReferenceActionInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Action.DarkReferenceAction.DarkReferenceActionInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.UsgsDescriptor.UsgsDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Summary.IdForTestDescriptor.IdForTestDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.IndexOrderDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.Onnx.OnnxSegmentation.OnnxSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.ONNX.SegmentAnythingSegmentation.SegmentAnythingSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.VegetationIndexDescriptor.VegetationIndexDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.SegmentationLabelDescriptor.SegmentationLabelDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.SpectralAngleMapperDescriptor.SpectralAngleMapperDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Action.LogAction.LogActionInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Action.LucidControlAction.LucidControlActionInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Action.OpcUaAction.OpcUaActionInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.MetaDataDescriptor.MetaDataDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.GroupSegmentation.GroupSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.SaturationDescriptor.SaturationDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.MwlDescriptor.MwlDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.NematodeSegmentation.NematodeSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.ShapefileSegmentation.ShapefileSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Model.PlsPredStatisticDescriptor.PlsPredStatisticDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.BandMathDescriptor.BandMathDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.DepthSegmentation.DepthSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.DepthIntervalSegmentation.DepthIntervalSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.DepthDescriptor.DepthDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Model.PcaQuantificationDescriptor.PcaQuantificationDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Model.ClusterClassificationDescriptor.ClusterClassificationDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.FramesSegmentation.FramesSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.DominantMineralDescriptor.DominantMineralDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Model.TrainTestDescriptor.TrainTestDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.PixelStatisticsDescriptor.PixelStatisticsDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.TernaryRgbDescriptor.TernaryRgbDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.RgbDescriptor.RgbDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression.DataSlicingDescriptor.DataSlicingDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ObjectDescriptor.ObjectDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Model.ModelDataDescriptor.ModelDataDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentageSegmentationInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.AxisPercentageDescriptor.AxisPercentageDescriptorInfo();
            ++index;
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.MassCenterSegmentation.MassCenterSegmentationInfo();
            ++index;
            // The last write has no increment after it, so index finishes at 72, the final slot of
            // 73. A new entry added after this line needs an increment placed before it.
            span[index] = new Jallavia.Breeze.Api.RealTime.Segmentation.CameraSegmentation.CameraSegmentationInfo();
            // The caller stores this as the IList field, and none of the code here adds to or
            // removes from it.
            return list;
        }
    }
}
