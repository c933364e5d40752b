/*
 * Classifies each object against a classification analyse. Init builds a model holder for the
 * selected analyse, a pixel classifier over its category factor, and a class-index grouping.
 * Perform reads the sample's profile through the model holder and runs the classifier with that
 * grouping. The static helpers derive groups from the ExtraInfo of classes in categories whose uid
 * starts with "Usgs": one as an index array for the classifier, one as a name-to-indices lookup.
 * CleanUp releases the holder built in Init.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    /// <summary>
    /// Classifies against a spectral library category, merging library entries that share ExtraInfo
    /// into one group. Outputs are "type" then "depth".
    /// </summary>
    public class UsgsDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor, TransformationParameter.ITransformationParameter
    {
        public override Analyse Analyse => _analyseParameter.Analyse;
        public RtModuleHolder ModelHolder { get; set; }

        private PlsPredClassificationDescriptor.PixelClassification _pixelClassification;
        /// <summary>
        /// Indexed by class position. Only the first class of each ExtraInfo group gets an array,
        /// holding the positions of the other members. Every other entry stays null, and the whole
        /// array is null for non-USGS categories.
        /// </summary>
        private int[][] _group;

        private readonly AnalyseParameter _analyseParameter;
        private readonly TransformationParameter _transformationParameter;
        /// <summary>
        /// Read by HasResult, so the average result is reported only when this flag is set.
        /// </summary>
        private readonly BoolParameter _showAverageParameter;

        public UsgsDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(new FileParameter("library", ""));
            AddParameter(_analyseParameter = new AnalyseParameter("analyse", new List<Analyse.ModelType>(1)
            {
                Analyse.ModelType.Classification
            }));
            AddParameter(new BoolParameter("rule", false));
            AddParameter(_showAverageParameter = new BoolParameter("average", false));
            AddParameter(new BoolParameter("saveall", false));
            // Supplies the modules returned by Modules for the ITransformationParameter interface.
            AddParameter(_transformationParameter = new TransformationParameter());
            AddParameter(new TextParameter("smooth", ""));

            AddOutput("type");
            AddOutput("depth");
        }

        public IList<IRtModule> Modules(int blocks)
        {
            return _transformationParameter.Modules(blocks);
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo,
            FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            
            // Must follow base.Init. The holder is built for whatever analyse the analyse
            // parameter selects, so Analyse must already resolve here.
            ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, (RtModelModuleHolder)holder);

            // Passes a single unit weight. The true flag differs from the angle mapper's false.
            _pixelClassification = new PlsPredClassificationDescriptor.PixelClassification(Analyse, Analyse.CategoryFactor, new[] { 1f }, true);
            // Null for non-USGS categories, in which case the classifier gets no grouping.
            _group = GetGroups(Analyse.CategoryFactor);
        }

        public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            RtFrame read = sample.SamplePath.CreateRtFrameFromProfile(BandNames);

            // The model output is used only for its row 1, which becomes the "depth" output.
            Util.Matrix.FloatMatrix output = ModelHolder.ApplyAndReturnOutsideOfHolderHierarchy(read);
            float gp = _pixelClassification.Analyse(framesAndRefs, spatialObject, _group);
            // Unlike the angle mapper, this reads row 1 unconditionally, so the model output must
            // have at least two rows.
            return new[] { gp, output.Get(1, 0) };
        }

        public override void AddObjectModes(ISet<ObjectMode> modes, int index)
        {
            modes.Add(ObjectMode.Averages);
        }

        public override bool HasResult(int index)
        {
            // With "average" off, the descriptor reports no result but still a thumbnail.
            return _showAverageParameter.ValueBool;
        }

        public override bool HasThumbnail(int index)
        {
            return true;
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Nulling after release means a second CleanUp does nothing, because of the
            // null-conditional call.
            ModelHolder?.CleanUp();
            ModelHolder = null;
        }

        /** Create an index subgroup mapping, used by the pixel classifier.
         * It does nothing if it's not a USGS category. */
        public static int[][] GetGroups(CategoryFactor category)
        {
            // Non-USGS categories return null, and Perform then passes null grouping to the
            // classifier.
            if (IsUsgsCategory(category))
            {
                Dictionary<string, List<int>> indexesByGroup = new Dictionary<string, List<int>>();
                for (int i = 0; i < category.ClassCount; i++)
                {
                    CatClass cat = category.GetClass(i);
                    // Classes with null or empty ExtraInfo are not grouped.
                    if (!string.IsNullOrEmpty(cat.ExtraInfo))
                    {
                        // Lists fill in ascending class position, so the first entry of each list
                        // is the group's lowest position.
                        indexesByGroup.TryGetValue(cat.ExtraInfo, out var list);
                        if (list == null)
                            indexesByGroup.Add(cat.ExtraInfo, list = new List<int>());
                        list.Add(i);
                    }
                }

                // Worked example: five classes with ExtraInfo A, B, A, empty, A give A:[0,2,4] and
                // B:[1]. Then group[0] = [2,4], group[1] is an empty array, and positions 2, 3 and
                // 4 stay null.
                int[][] group = new int[category.ClassCount][];
                foreach (KeyValuePair<string, List<int>> pair in indexesByGroup)
                {
                    if (pair.Value.Count > 0)
                    {
                        group[pair.Value[0]] = new int[pair.Value.Count - 1];
                        for (int i = 1; i < pair.Value.Count; i++)
                        {
                            // Members after the first are shifted down by one, since the first
                            // member is the array's own index.
                            group[pair.Value[0]][i - 1] = pair.Value[i];
                        }
                    }
                }

                return group;
            }

            return null;
        }

        /** This should be used by USGS categories to find the correct indices by name. */
        public static Dictionary<string, IReadOnlyList<int>> GetClassNameToClassIndexesInGroup(CategoryFactor category)
        {
            if (IsUsgsCategory(category))
            {
                // Groups by ExtraInfo and drops null or empty keys. Unlike GetGroups, which uses
                // loop positions, this maps by each class's ValueIdx.
                var classesByGroup = category.AllClasses()
                    .GroupBy(x => x.ExtraInfo).Where(x => !string.IsNullOrEmpty(x.Key))
                    .ToDictionary(x => x.Key, x => x.ToList());
                
                Dictionary<string, IReadOnlyList<int>> result = new Dictionary<string, IReadOnlyList<int>>();
                foreach (var item in classesByGroup)
                {
                    // One list instance is shared by every name in the group. For example, names
                    // in group A all map to the same [0,2,4] list.
                    var list = item.Value.Select(x => x.ValueIdx).ToList();
                    foreach (var cat in item.Value)
                    {
                        // Dictionary.Add throws if two classes share a Name, including a grouped
                        // and an ungrouped one.
                        result.Add(cat.Name, list);                    }
                }
                
                foreach (var item in category.AllClasses().Where(c => string.IsNullOrEmpty(c.ExtraInfo)))
                {
                    // Ungrouped classes map to a one-element list holding only their own index.
                    result.Add(item.Name, new SingleReadOnlyList<int>(item.ValueIdx));
                }
                return result;
            }

            // Non-USGS categories yield an empty dictionary rather than null, unlike GetGroups.
            return new Dictionary<string, IReadOnlyList<int>>();
        }
        
        public static bool IsUsgsCategory(CategoryFactor category)
        {
            // Detection relies only on the category uid prefix and is case-sensitive.
            return category.Uid.StartsWith("Usgs");
        }

        public class UsgsDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new UsgsDescriptor(this);
            }

            /// <summary>
            /// The registry name for this descriptor.
            /// </summary>
            public override string Name => "UsgsDescriptor";
        }
    }
}
