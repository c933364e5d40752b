/*
 * Builds the runtime module holders for a predictor's analysis tree and lets callers enumerate
 * them in the order they were added. The constructor first counts supported nodes to set the
 * progress maximum. It then walks the tree depth-first. For each node it creates or reuses a model
 * holder per analyse, attaches classification children to a classification parent when they name a
 * connection class, and calls each function's Init unless only holders are wanted. A list of the
 * segmentation nodes active on the current path is shared through the recursion and fed into every
 * new holder's segmentation list. Without a usable tree, a default tree rooted at a "None"
 * function is installed instead.
 */
using NLog;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime.Action;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using static Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.TransformationParameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.RealTime
{
    /// <summary>
    /// Enumerates the top-level holders built by the constructor; sub-holders attached to a
    /// classification parent are reached through that parent, not through this list.
    /// </summary>
    public class RtWorkflowHelper : IEnumerable<RtModuleHolder>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Filled only by the constructor; analyse holders are reused through FromAnalyse rather
        /// than added twice, and segmentation holders are guarded by a Contains check.
        /// </summary>
        private readonly List<RtModuleHolder> _rtList = new List<RtModuleHolder>();

        public RtWorkflowHelper(IBreezeProgress pManager, RtFramePredictor predictor)
        {
            var tree = predictor.Workflow?.AnalyseTree;
            // The tree is used only when it has a root and the workflow info asks for it;
            // otherwise the else branch installs the default tree.
            if (tree?.Root != null && predictor.WorkflowInfo.UseAnalyseTree)
            {
                // The chosen tree, whether a clone or the workflow's own, is stored on both
                // WorkflowInfo and the predictor, so later Init calls and holder lookups see the
                // same instance.
                var analyseTree = predictor.WorkflowInfo.CloneAnalyseTree ? tree.Clone(true) : tree;
                predictor.WorkflowInfo.AnalyseTree = analyseTree;
                predictor.AnalyseTree = analyseTree;
                // Holders are sized by the predictor's line width, so a zero width stops the build
                // before any holder is created.
                if (predictor.LineWidth.Value == 0)
                {
                    throw new Exception("FileReader has no data.\nSetup FileReader in settings before continue");
                }
                pManager.InfoText = "Loading Workflow";
                // The maximum is the count of enabled, supported nodes; InitAndAddToList takes one
                // step for each node it actually processes.
                pManager.SetMaximumAndReset(CountSupportedNodes(analyseTree.Root, predictor));
                // Starts empty because no segmentation is active above the root; InitAndAddToList
                // pushes and pops segmentation nodes on it as it descends and returns.
                var list = new List<SegmentationNode>();
                InitAndAddToList(pManager, predictor, analyseTree.Root, _rtList, null, list);
            }
            else
            {
                // Both WorkflowInfo and the predictor get the same default tree, so the helper
                // stays Empty and later code still finds a root function.
                predictor.WorkflowInfo.AnalyseTree = predictor.AnalyseTree = new EvaluationTree((string)null)
                {
                    Root = FunctionHelper.CreateDefaultFunction("None")
                };
            }
        }

        /// <summary>
        /// Returns 0 for null, otherwise 1 for a supported node plus the counts of all children.
        /// The recursion continues below unsupported nodes, so an enabled child under a disabled
        /// parent is still counted. Example: an enabled root with two children, one disabled with
        /// one enabled grandchild, gives 1 + 1 + (0 + 1) = 3.
        /// </summary>
        private int CountSupportedNodes(FunctionTreeNode node, RtFramePredictor predictor)
        {
            if (node == null)
            {
                return 0;
            }

            int num = (SupportNode(node, predictor.WorkflowInfo) ? 1 : 0);
            foreach (FunctionTreeNode child in node.ChildList)
            {
                num += CountSupportedNodes(child, predictor);
            }

            return num;
        }

        /// <summary>
        /// True when no top-level holder was created, for example on the default-tree path or when
        /// no node has an analyse with CalculatePixel set.
        /// </summary>
        public virtual bool Empty => _rtList.Count == 0;

        public virtual IEnumerator<RtModuleHolder> GetEnumerator() => _rtList.GetEnumerator();

        /// <summary>
        /// Processes one node and then recurses into its children, passing the holder they should
        /// treat as their parent. A segmentation node replaces that holder with its segmentation
        /// module. A descriptor that gets a newly created analyse holder replaces it with that
        /// holder. Other nodes pass their parent's holder through unchanged.
        /// </summary>
        private static void InitAndAddToList(IBreezeProgress pManager,
            RtFramePredictor predictor,
            FunctionTreeNode node, IList<RtModuleHolder> rtList,
            RtModuleHolder parentHolder, List<SegmentationNode> segmentations)
        {
            try
            {
                // Returning here skips the whole subtree and takes no progress step, unlike
                // CountSupportedNodes, which still looks below this node.
                if (!SupportNode(node, predictor.WorkflowInfo)) return;

                pManager.IncStep(1);

                // Children inherit the nearest holder above them unless this node supplies a new
                // one.
                var holder = parentHolder;
                var workflow = predictor.Workflow;
                var workflowInfo = predictor.WorkflowInfo;

                if (node is SegmentationNode segNode)
                {
                    AbstractSegmentation segmentation = (AbstractSegmentation)node.Function;
                    var segModule = GetOrCreateSegmentationModule(predictor, rtList, segmentation, segmentations);
                    // The segmentation module is null when the segmentation has no analyse uid,
                    // and children then receive a null parent holder.
                    holder = segModule;
                    // GetOrCreateSegmentationModule can return a holder already in the list, so
                    // Contains keeps it from being added twice.
                    if (segModule != null && !rtList.Contains(segModule))
                        rtList.Add(segModule);

                    Init(segmentation, workflow, workflowInfo, node, segModule);
                    // The node is added only after its own module was created, so that module's
                    // segmentation list covers the enclosing segmentations but not itself.
                    segmentations.Add(segNode);
                }

                if (node is DescriptorTreeNode descNode)
                {
                    AbstractBreezeFunction function = node.Function;
                    // Only a descriptor with an analyse uid gets a model holder; one without a uid
                    // is initialised with a null holder.
                    if (!string.IsNullOrEmpty(function.AnalyseUid))
                    {
                        var analyse = function.Analyse;

                        // An existing holder for the same analyse is reused; in that case nothing
                        // is added and the children keep the parent's holder.
                        var analyseModule = FromAnalyse(rtList, analyse);
                        if (analyseModule == null)
                        {
                            // A new holder is added to the top-level list only if CheckHierarchy
                            // did not attach it under a classification parent and the function's
                            // CalculatePixel is set.
                            analyseModule = CreateModelModuleHolder(predictor, analyse, function, RtModelModuleHolder.ApplyTo.Pixel, segmentations);
                            if (function is AbstractModelDescriptor modelDescriptor)
                            {
                                if (!CheckHierarchy(parentHolder, analyseModule,modelDescriptor, node))
                                    if (modelDescriptor.CalculatePixel)
                                        rtList.Add(analyseModule);
                            }
                            else if(function.CalculatePixel)
                                rtList.Add(analyseModule);
                            // Even if parent didn't include this one, we still want it since this module may have children, just that the full path is not calculated
                            // The child will check with the parent though..
                            holder = analyseModule;
                        }
                        // Init receives the holder for this analyse, whether new or reused.
                        Init(function, workflow, workflowInfo, node, analyseModule);
                    }
                    else
                    {
                        Init(function, workflow, workflowInfo, node, null);
                    }
                }

                if (node is ActionNode)
                {
                    // Action nodes never own a holder, so Init gets null.
                    Init(node.Function, workflow, workflowInfo, node, null);
                }

                // Each child is processed with the holder chosen above and the current list of
                // active segmentations.
                foreach (var child in node.ChildList)
                {
                    InitAndAddToList(pManager, predictor, child, rtList, holder, segmentations);
                }

                if (node is SegmentationNode sNode)
                {
                    // Popping the node after its subtree keeps sibling subtrees from seeing this
                    // segmentation; AddObjectModes runs only once all its descendants are
                    // initialised.
                    segmentations.Remove(sNode);
                    ((AbstractSegmentation)sNode.Function).AddObjectModes();
                }
            }
            catch (CodedException)
            {
                // A CodedException from a deeper node already names its node, so it passes through
                // unchanged instead of being wrapped again by each ancestor.
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                if (node is FunctionTreeNodeWithId fnode)
                {
                    // The message names the function and node id, e.g. a function named "Pls" on
                    // node 4 gives "Pls_#4: " followed by the original message.
                    throw new CodedException(CodedMessage.ParameterError, $"{node.Function.Info.Name}_#{fnode.Id}: {e.Message}");
                }
                else
                    throw new CodedException(CodedMessage.ParameterError, node.Function.Info.Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// A disabled node is never supported; a camera segmentation decides for itself from the
        /// workflow info, and any other enabled node is supported.
        /// </summary>
        public static bool SupportNode(FunctionTreeNode node, WorkflowInfo workflowInfo)
        {
            if (!node.Enabled) return false;
            if (node.Function is CameraSegmentation cameraSegmentation)
            {
                return cameraSegmentation.Support(workflowInfo);
            }
            return true;
        }

        private static void Init(AbstractBreezeFunction function, RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node,
            RtModuleHolder holder)
        {
            // With OnlyHolders set, holders are still built but no function is initialised.
            if (!workflowInfo.OnlyHolders)
            {
                function.Init(workflow, workflowInfo, node, holder);
            }
        }

        /// <summary>
        /// Returns null when the segmentation has no analyse uid. It throws when a uid is set but
        /// its analyse cannot be found. Otherwise it returns the existing holder for that analyse
        /// or a new pixel holder. It never adds to the list; the caller does that.
        /// </summary>
        private static RtModelModuleHolder GetOrCreateSegmentationModule(RtFramePredictor predictor,
            IList<RtModuleHolder> rtList,
            AbstractSegmentation segmentation, List<SegmentationNode> segmentations)
        {
            string uid = segmentation.AnalyseUid;
            if (!string.IsNullOrEmpty(uid))
            {
                var analyse = segmentation.Analyse ?? throw new Exception("Cannot find model with id = " + uid);
                var segModule = FromAnalyse(rtList, analyse);
                if (segModule == null)
                {
                    return CreateModelModuleHolder(predictor, analyse, segmentation, RtModelModuleHolder.ApplyTo.Pixel, segmentations);
                }
                return segModule;
            }
            return null;
        }

        /// <summary>
        /// Checks if there is a hierarchy classification model that is used in the hierarchy for this node -> the child module will then use the parent as holder.
        /// </summary>
        /// <param name="parentHolder">Parent</param>
        /// <param name="modelModuleHolder"></param>
        /// <param name="modelDescriptor"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        /// <exception cref="CodedException"></exception>
        private static bool CheckHierarchy(RtModuleHolder parentHolder, RtModelModuleHolder modelModuleHolder, AbstractModelDescriptor modelDescriptor, FunctionTreeNode node)
        {
            // The child will be included in the parent so don't add it, and this is the function it should connect to
            if (parentHolder is RtClassificationModelModuleHolder parentClassificationHolder && modelModuleHolder is RtClassificationModelModuleHolder classificationHolder && modelDescriptor is PlsPredClassificationDescriptor pls && node.Parent.Function is PlsPredClassificationDescriptor)
            {
                // A child without a connection class is not part of the parent hierarchy, so it
                // stays a stand-alone holder.
                var connectClass = pls.ConnectionClass;
                if (string.IsNullOrEmpty(connectClass))
                    // Childs need to use the parent as holder, but the child has no connection class, therefor it is not part of the parent hierarchy.
                    return false;

                // Both holders must support hierarchies; the error names the parent's node when
                // the parent fails, otherwise the child's node.
                if (!parentClassificationHolder.SupportsHierarchy || !classificationHolder.SupportsHierarchy)
                {
                    var dysfunctionalClassUserNode = (!parentClassificationHolder.SupportsHierarchy) ? node.Parent.AliasOrNodeString : node.AliasOrNodeString;
                    throw new CodedException(CodedMessage.ParameterError, "node `" + dysfunctionalClassUserNode + "` does not support hierarchical structures");
                }
                // The child is registered under its connection class, and returning true tells the
                // caller not to add it to the top-level list.
                parentClassificationHolder.AddSubHolder(classificationHolder, connectClass);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get the model holder already created for an analyse.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="analyse"></param>
        /// <returns></returns>
        private static RtModelModuleHolder FromAnalyse(IList<RtModuleHolder> list, Analyse analyse)
        {
            // A linear scan that returns the first model holder whose analyse equals the given
            // one, or null; non-model holders are ignored.
            foreach (RtModuleHolder m in list)
            {
                if (m is RtModelModuleHolder holder && holder.Analyse.Equals(analyse))
                {
                    return holder;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a holder applied per object instead of per pixel. It uses a line width of 1, a
        /// single chunk, thread and block, and an empty segmentation list. Band count, band names
        /// and workflow info are copied from the line holder. When the result is a classification
        /// holder, PLS classification descendants with a connection class are attached beneath it.
        /// It returns null for the object classification method.
        /// </summary>
        public static RtModelModuleHolder CreateModelModuleHolderObject(Analyse analyse, FunctionTreeNode node, RtModelModuleHolder lineHolder)
        {
            var rtModelModuleHolder = CreateModelModuleHolder(analyse, node.Function,
                new LineWidth(1), lineHolder.BandCount, lineHolder.RowsBandNames,
                RtModelModuleHolder.ApplyTo.Object, new SegmentationList(),
                lineHolder.Info, 1, 1, 1);
            if (rtModelModuleHolder is RtClassificationModelModuleHolder classificationHolder)
            {
                AddHierarchicalModels(classificationHolder, node);
            }
            return rtModelModuleHolder;
        }

        /// <summary>
        /// Recurses through descriptor children whose function is a PLS prediction classification.
        /// Each child with a connection class gets an object holder registered under that class,
        /// and its own children are processed below it. Children without a connection class are
        /// skipped together with their whole subtree.
        /// </summary>
        private static void AddHierarchicalModels(RtClassificationModelModuleHolder parentHolder, FunctionTreeNode node)
        {
            foreach (var child in node.ChildList)
            {
                if (child is DescriptorTreeNode && child.Function is PlsPredClassificationDescriptor pls)
                {
                    string connectClass = pls.ConnectionClass;
                    if (string.IsNullOrEmpty(connectClass))
                        continue;
                    var holder = (RtClassificationModelModuleHolder)CreateModelModuleHolder(pls.Analyse, child.Function,
                        new LineWidth(1), parentHolder.BandCount, parentHolder.RowsBandNames,
                        RtModelModuleHolder.ApplyTo.Object, new SegmentationList(),
                        null, 1, 1, 1);
                    parentHolder.AddSubHolder(holder, connectClass);
                    AddHierarchicalModels(holder, child);
                }
            }
        }

        /// <summary>
        /// Create
        /// </summary>
        /// <param name="predictor"></param>
        /// <param name="analyse"></param>
        /// <param name="function"></param>
        /// <param name="applyTo"></param>
        /// <param name="segmentationNodes">Used when segmentations are active when creating this module</param>
        /// <returns></returns>
        private static RtModelModuleHolder CreateModelModuleHolder(RtFramePredictor predictor,
            Analyse analyse, AbstractBreezeFunction function, RtModelModuleHolder.ApplyTo applyTo, List<SegmentationNode> segmentationNodes = null)
        {
            // The segmentation list combines the active segmentation nodes with the predictor's
            // chunk, thread, block and line-width settings.
            var segmentations = new SegmentationList(
                predictor.WorkflowInfo, 
                segmentationNodes,
                predictor.Chunks,
                predictor.Threads,
                predictor.Blocks,
                predictor.LineWidth);
            return CreateModelModuleHolder(analyse, function,
                predictor.LineWidth, predictor.BandCount, predictor.BandNames,
                applyTo, segmentations,
                predictor.WorkflowInfo,
                predictor.Chunks, predictor.Threads, predictor.Blocks);
        }

        private static RtModelModuleHolder CreateModelModuleHolder(Analyse analyse,
            AbstractBreezeFunction function,
             LineWidth lineWidth, BandCount bandCount, BandNames bandNames, RtModelModuleHolder.ApplyTo applyTo,
             SegmentationList segmentations = null, WorkflowInfo info = null, int chunks = 1, int threads = 1, int blocks = 1)
        {
            RtModelParameters parameters = analyse.ModelParameters;
            // Compatibility with the given band count and names is asserted before any holder is
            // constructed.
            parameters.AssertCompatible(analyse, bandCount, bandNames);

            // Stays null unless the function is a transformation parameter; only some holder types
            // below take these modules.
            IList<IRtModule> alteredModules = null;

            if (function is ITransformationParameter parameter)
            {
                alteredModules = parameter.Modules(blocks);
            }
            // Each model method maps to one holder type; the object classification method yields
            // null, and an unknown method throws.
            return analyse.Method.Value switch
            {
                Analyse.ModelMethod.ModelMethodEnum.ClassificationPlsDa =>
                    new RtPlsDaModelModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationPls =>
                    new RtPlsModelModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationUnmixing =>
                    new RtConstrainedUnmixingModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.SamplePca =>
                    new RtPcaModelModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.SimcaClassification =>
                    new RtSimcaModelModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks,
                        applyTo,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationCurveSeparation =>
                    new RtCurveSeparationModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationUsgs =>
                    new RtUsgsModuleHolder(analyse, alteredModules,
                        parameters, bandCount, lineWidth, bandNames, threads, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationRuntime =>
                    new RtOnnxClassificationModelModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames,
                        blocks,
                        segmentations,
                        info?.UseHardwareAcceleration, threads,
                        OnnxRtModule.ModelType.Classification),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationRuntime =>
                    new RtOnnxQuantificationModelModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames,
                        blocks,
                        segmentations,
                        info?.UseHardwareAcceleration, threads),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationExpression =>
                    new RtExpressionModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, threads, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationExpression =>
                    new RtExpressionClassificationModuleHolder(analyse, alteredModules, parameters, bandCount,
                        lineWidth, bandNames, threads, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationSam =>
                    new RtSamModuleHolder(analyse, alteredModules, parameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationSaturation =>
                    new RtSaturationModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations, info),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationMwl =>
                    new RtMwlModuleHolder(analyse, alteredModules, parameters, bandCount, lineWidth, bandNames, blocks,
                        threads,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationANN =>
                 new RtMlModelModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks, segmentations, threads),
                Analyse.ModelMethod.ModelMethodEnum.SampleRuntime => new RtOnnxClassificationModelModuleHolder(
                    analyse, parameters, bandCount, lineWidth,
                    bandNames, blocks, segmentations, info?.UseHardwareAcceleration, threads,
                    OnnxRtModule.ModelType.Sample),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationPca =>
                    new RtQuantificationPcaModelModuleHolder(analyse, alteredModules, parameters, bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationCluster => new RtClassificationClusterModelModuleHolder(analyse, alteredModules, parameters, bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationDataSlicing => new RtDataSlicingClassificationModuleHolder(analyse,alteredModules, parameters, bandCount, lineWidth, bandNames, threads, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationRgb => new RtTernaryRgbClassificationModuleHolder(analyse, parameters, bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationObject => null,
                _ => throw new Exception("No such model method: " + analyse.Method)
            };
        }

        /// <summary>
        /// The non-generic enumerator returns the same enumerator as the generic version.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
