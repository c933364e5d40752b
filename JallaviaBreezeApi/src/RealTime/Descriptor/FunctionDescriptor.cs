/*
 * Computes a per-sample value from a user-written formula and returns it as the descriptor's
 * single "value" output. FunctionDescriptor owns a FunctionExpressionParameter, which wraps
 * whichever FunctionExpression is current. Init has that expression collect its variable nodes
 * first: workflow category factors, then property factors, then enabled sibling descriptors. Init
 * then resolves the variable indices. Before the parser runs, each variable node is loaded from
 * the sample, the spatial units, the band profile or a model result matrix. There are two
 * evaluation paths: per sample through Perform, and per pixel through SetFrameStack followed by
 * Evaluate(matrix, p).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Polynom;
using Unit = Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.SpatialDescriptor.Unit;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class FunctionDescriptor : AbstractDescriptor
    {
        #region IRtDescriptor

        public FunctionDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            AddParameter(new TextParameter("predefined", ""));
            AddParameter(Expression = new FunctionExpressionParameter());
            AddParameter(TypeParameter = new TextParameter("type", ""));
            AddParameter(new NumberParameter("min", 0));
            AddParameter(new NumberParameter("max", 100));
            AddParameter(new TextParameter("smooth", ""));
            // The analyse choice is limited to quantification models, and its selection is what
            // the Analyse property returns.
            AddParameter(_analyseParameter = new AnalyseParameter("analyse", new List<Analyse.ModelType>() { Analyse.ModelType.Quantification }));

            AddOutput("value");
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            // Prepare must run before any evaluation: it rebuilds the factor and descriptor
            // variable nodes, and the indices it returns are stored in IncIdxArray.
            IncIdxArray = Expression.Prepare(workflow, workflowInfo, node).ToArray();
            // Only expression module holders receive the expression getter; other holder types get
            // nothing beyond base.Init.
            if (holder is RtExpressionModuleHolder m) m.Init(Expression.Expression.GetExpression,workflow, workflowInfo, node);
        }

        public override void AddObjectModes(ISet<ObjectMode> modes, int index)
        {
            modes.Add(ObjectMode.Averages);
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // Runs before the expression so that reference values from the measurement are set for
            // this sample first.
            ReferenceValueCopyer.SetClosest(framesAndRefs.Measurement, sample);
            return new float[]
            {
                Expression.Evaluate(sample),
            };
        }

        public FunctionExpressionParameter Expression { get; }
        
        private readonly AnalyseParameter _analyseParameter;
        public override Analyse Analyse => _analyseParameter.Analyse;
        /// <summary>
        /// Per-pixel calculation is on only when the type text is exactly "Pixels", since the
        /// comparison is case-sensitive.
        /// </summary>
        public override bool CalculatePixel => TypeParameter.ValueStr.Equals("Pixels");
        public TextParameter TypeParameter { get; }
        #endregion

        /// <summary>
        /// Forwards Prepare, Evaluate and Set to whichever FunctionExpression is current; Copy and
        /// CreateList replace that reference.
        /// </summary>
        public class FunctionExpressionParameter : ExpressionParameter<FunctionExpression, float>
        {
            private FunctionExpression _functionExpression;

            public FunctionExpressionParameter() : base("expression", "id")
            {
                Add(_functionExpression = new FunctionExpression());
            }

            public override void Copy(FunctionParameter parameter)
            {
                base.Copy(parameter);
                // After the base copy, the first list entry becomes current, so later calls use
                // the copied expression rather than the one built in the constructor.
                _functionExpression = ExpressionLists[0];
            }

            public float Evaluate(Sample sample)
            {
                return _functionExpression.Evaluate(sample);
            }

            public List<int> Prepare(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node)
            {
                _functionExpression.Prepare(workflow,node);
                // Variable indices are resolved from the camera id and band names of the workflow
                // info, after the expression has filled its variable nodes.
                return PrepareVariables(workflowInfo.CameraId, node, workflowInfo.BandNames);
            }

            public void Set(string expression)
            {
                _functionExpression.Set(expression);
            }

            protected internal override FunctionExpression CreateList(XmlNode node)
            {
                // Each expression read from XML becomes the current one, replacing the
                // constructor's default.
                return _functionExpression = new FunctionExpression(node);
            }
            public FunctionExpression Expression => _functionExpression;
            
        }


        /// <summary>
        /// Expression whose variables are spatial units, band averages, factor values and other
        /// descriptors' results.
        /// </summary>
        public class FunctionExpression : Expression<float>
        {
            /// <summary>
            /// Filled only by Prepare, and empty before it runs and after Clone, so factor and
            /// descriptor variables stay unset until Prepare.
            /// </summary>
            private List<ISamplePolyNode> polyNodes = new List<ISamplePolyNode>();
            
            public void Prepare(RtWorkflow workflow, FunctionTreeNode node)
            {
                // Clearing first lets Prepare run again without duplicating nodes. The order is
                // category factors, then property factors, then descriptors, and IdArray exposes
                // them in that same order.
                polyNodes.Clear();
                foreach (CategoryFactor c in workflow.CategoryFactors)
                {
                    polyNodes.Add(new FactorPolyNode(c));
                }
                foreach (PropertyFactor p in workflow.PropertyFactors)
                {
                    polyNodes.Add(new FactorPolyNode(p));
                }
                foreach (DescriptorTreeNode d in node.GetSiblingNodes(true))
                {
                    // Only enabled descriptor siblings qualify, and the node itself is excluded,
                    // so a formula cannot read its own result.
                    if (d.Function.InfoType.Equals(AbstractBreezeFunctionInfo.FunctionType.Descriptor) && d != node && d.Enabled)
                    {
                        polyNodes.Add(new DescriptorPolyNode(d));
                    }
                }
                
            }

            public FunctionExpression()
            {
            }

            public FunctionExpression(XmlNode node) : base(node)
            {
            }

            protected internal override RtPolyNode[] IdArray()
            {

                // All units come first with uppercased names, followed by the prepared poly nodes;
                // Evaluate relies on the units holding the leading positions.
                Unit[] units = Unit.Values.ToArray();

                RtPolyNode[] ret = new RtPolyNode[units.Length + polyNodes.Count];

                for (int i = 0; i < units.Length; i++)
                {
                    ret[i] = new RtPolyNode(units[i].Name.ToUpper());
                }

                for (int i = 0; i < polyNodes.Count; i++)
                {
                    // Both node classes derive from RtPolyNode, so the cast succeeds for every
                    // entry that Prepare adds.
                    ret[units.Length + i] = (RtPolyNode)polyNodes[i];
                }

                return ret;
            }

            public override bool Inside(float v, int p)
            {
                // No range test applies; every value is reported as not inside.
                return false;
            }

            public float Evaluate(Sample sample)
            {
                // The leading parser identifiers line up with Unit.Values. The loop stops at the
                // shorter list, so with 5 units but 3 identifiers only 3 are set.
                IList<RtPolyNode> idList = Parser.IdList;
                IList<Unit> units = Unit.Values;
                float len = MathF.Min(units.Count, idList.Count);

                for (int i = 0; i < len; i++)
                {
                    idList[i].Num = units[i].GetValue(sample.SpatialObject);
                }

                if (BandList.Count > 0)
                {
                    float[] averageProfile = sample.SamplePath.GetAverageProfile();
                    // Each band node takes the average profile's entry at its band index; when no
                    // profile exists, the band nodes keep their previous values.
                    if (averageProfile != null)
                    {
                        foreach (BandNode n in BandList)
                        {
                            n.Node.Num = averageProfile[n.Band];
                        }
                    }
                    
                }
                // Factor and descriptor nodes are refreshed last, just before the parser
                // evaluates.
                for (int i = 0; i < polyNodes.Count; i++)
                {
                    polyNodes[i].SetValue(sample);
                }
                return Parser.Evaluate();
            }

            /// <summary>
            /// Must precede Evaluate(matrix, p) for a block: descriptor nodes fetch their result
            /// matrix here, while factor nodes ignore the call.
            /// </summary>
            public void SetFrameStack(RtFrameStack frameStack, int block)
            {
                for (int i = 0; i < polyNodes.Count; i++)
                {
                    polyNodes[i].SetFrameStack(frameStack, block);
                }
            }

            /// <summary>
            /// Per-pixel path: each band value is read from row Band, column p of the matrix. Unit
            /// nodes are not updated here, and factor nodes keep their last values.
            /// </summary>
            public float Evaluate(Matrix<float> matrix, int p)
            {
                if (BandList.Count > 0)
                {
                    foreach (BandNode n in BandList)
                    {
                        n.Node.Num = matrix[n.Band, p];
                    }
                }
                for (int i = 0; i < polyNodes.Count; i++)
                {
                    polyNodes[i].SetValue(p);
                }
                return Parser.Evaluate();
            }

            public override Expression<float> Clone(FunctionParameter parameter)
            {
                FunctionExpression expression = (FunctionExpression)base.Clone(parameter);
                // The clone gets its own empty node list instead of sharing the original's, so it
                // needs Prepare before its factor and descriptor variables are filled.
                expression.polyNodes = new List<ISamplePolyNode>();
                return expression;
            }

            /// <summary>
            /// Variable named after the factor; its per-pixel calls do nothing, so it keeps its
            /// last per-sample value.
            /// </summary>
            private class FactorPolyNode : RtPolyNode, ISamplePolyNode
            {
                private readonly Entry.Factors.Factor factor;

                public FactorPolyNode(Entry.Factors.Factor factor) : base(StringHelper.VariableName(factor.Name))
                {
                    this.factor = factor;
                }

                public void SetValue(Sample sample)
                {
                    // A missing factor value becomes 0.
                    Num = sample.SampleValues.GetValue(factor) ?? default;
                }

                void ISamplePolyNode.SetFrameStack(RtFrameStack frameStack, int block)
                {
                }

                void ISamplePolyNode.SetValue(int p)
                {
                }
            }
            /// <summary>
            /// Variable named after another descriptor's alias or node string; it reads that
            /// descriptor's result per sample, or the model result matrix per pixel.
            /// </summary>
            private class DescriptorPolyNode : RtPolyNode, ISamplePolyNode
            {
                private readonly DescriptorTreeNode node;
                private readonly Analyse analyse;
                private FloatMatrix resultFrame;
                private readonly int factorIndex;

                public DescriptorPolyNode(DescriptorTreeNode node) : base(StringHelper.VariableName(node.AliasOrNodeString))
                {
                    this.node = node;
                    analyse = node.Analyse;
                    // Row index into the model result matrix. Without an analyse it is 0, and a
                    // negative index is clamped to 0, so -1 becomes 0.
                    factorIndex = Math.Max(analyse?.FactorHolder.GetFactorIndex(node.Factor) ?? 0, 0);
                }

                public void SetValue(Sample sample)
                {
                    // Reads the result already stored in the sample under that descriptor's id.
                    Num = sample.DescriptorHolder[node.Id];
                }

                void ISamplePolyNode.SetFrameStack(RtFrameStack frameStack, int block)
                {
                    // Reset first, so a missing analyse or model frame leaves no matrix behind
                    // from an earlier block.
                    resultFrame = null;
                    if (analyse != null)
                    {
                        RtModelFrame rtModelFrame = frameStack.ModelFrame(analyse);
                        if (rtModelFrame != null)
                        {
                            resultFrame = rtModelFrame.GetMatrix(block);
                        }
                    }


                }

                void ISamplePolyNode.SetValue(int p)
                {
                    if (resultFrame != null)
                    {
                        // Reads row factorIndex at pixel column p; without a result matrix the
                        // value is 0.
                        Num = resultFrame[factorIndex, p];
                    }
                    else
                    {
                        Num = default;
                    }
                }
            }
            /// <summary>
            /// Lets Prepare keep factor and descriptor nodes in one list and drive both evaluation
            /// paths through it.
            /// </summary>
            public interface ISamplePolyNode
            {
                void SetFrameStack(RtFrameStack frameStack, int block);
                void SetValue(Sample sample);
                void SetValue(int p);
            }
        }
        public class FunctionDescriptorInfo:AbstractDescriptorInfo
        {
            /// <summary>
            /// Factory for FunctionDescriptor instances; the info's Name is "Function".
            /// </summary>
            public override AbstractBreezeFunction CreateFunction()
            {
                return new FunctionDescriptor(this);
            }

            public override string Name => "Function";
        }
    }
}
