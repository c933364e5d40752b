/*
 * Segments pixels by evaluating a relational expression whose variables are the outputs of
 * constrained spectral unmixing. Init calls the parameter's Prepare, which names one variable per
 * end member, then the scatter-correction terms, then R2 and EXPRESSION, and collects any AVG#
 * variables the expression uses. Perform sets each AVG# variable to a property's mean over the
 * base area, then lets the base class run the per-pixel test, which reaches Evaluate through
 * GetSegmentationValue. Evaluate copies the model frame's rows into the variables by position, so
 * the frame's row order must match the prepared list.
 */
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class ConstrainedSpectralUnmixerSegmentation : AbstractHolderSegmentation, ConstrainedSpectralUnmixerSetting.IContrainedUnmixingInterface
{
    private readonly UnxmixingExpressionParameter _segExpressionParameter;

    /// <summary>
    /// Expression parameter whose single expression list is a ModelExpression; the ModelExpression
    /// field is re-pointed at that list after construction, XML loading and Copy.
    /// </summary>
    public class UnxmixingExpressionParameter : ExpressionParameter<ModelExpression, float>
    {
        internal ModelExpression ModelExpression;

        public UnxmixingExpressionParameter(bool isDescriptor)
            : base(isDescriptor ? "expression" : "segExpression", "id")
        {
            Add(ModelExpression = new ModelExpression());
        }

        public List<int>? Prepare(int cameraId, ConstrainedSpectralUnmixerSetting setting, FunctionTreeNode node)
        {
            // Rebuilds the variable list from the setting before the expression's variables are
            // resolved against the node's band names.
            ModelExpression.Prepare(setting);
            return PrepareVariables(cameraId, node, node.Function.BandNames);
        }

        public void Set(string expression)
        {
            ModelExpression.Set(expression);
        }

        protected internal override ModelExpression CreateList(System.Xml.XmlNode node)
        {
            return ModelExpression = new ModelExpression(node);
        }

        public override void Copy(FunctionParameter parameter)
        {
            base.Copy(parameter);
            // Re-points the field at the copied first expression list; otherwise it would still
            // reference the list created in the constructor.
            ModelExpression = ExpressionLists[0];
        }

        /// <summary>
        /// Recognises the form class = N. It returns N truncated to int only when the root is '=',
        /// both sides are leaf Id nodes, and the left one is named class in any letter case. Any
        /// other shape gives null, and class = 3 gives 3.
        /// </summary>
        public int? SimpleExpression()
        {
            RtPolyNode root = ModelExpression.Root;
            if (root.Type == '=' && root.Left is not null && root.Right is not null)
            {
                RtPolyNode left = root.Left;
                if (!left.HasChildren() && left.Type == RtPolynomInterfaceFields.Id)
                {
                    string variable = left.Variable;
                    string name = "class";
                    if (StringHelper.EqualsIgnoreCase(variable, in name))
                    {
                        RtPolyNode right = root.Right;
                        if (!right.HasChildren() && right.Type == RtPolynomInterfaceFields.Id)
                            return (int)right.Num;
                    }
                }
            }
            return null;
        }

        public string Expression
        {
            get
            {
                return ModelExpression.GetExpression;
            }
        }
    }

    public class ModelExpression : Expression<float>
    {
        public List<RtPolyNode> PolyNodes = [];
        public List<RtPolyNode> AvgNodes = [];


        public ModelExpression() { }

        /// <summary>
        /// Order matters because Evaluate assigns frame rows to these nodes by index. With two end
        /// members and ScatterCorrection 2 the list is the two end-member names, BASELINE, SLOPE,
        /// R2 and EXPRESSION, so row 2 feeds BASELINE. A ScatterCorrection of 0 or below adds no
        /// correction terms.
        /// </summary>
        public void Prepare(ConstrainedSpectralUnmixerSetting setting)
        {
            PolyNodes.Clear();
            AvgNodes.Clear();
            foreach (var endMember in setting.EndMembers())
            {
                // Each variable name comes from the end-member path as the file name without
                // extension, with spaces removed and upper-cased.
                string arg = Path.GetFileNameWithoutExtension(endMember);
                PolyNodes.Add(new RtPolyNode(StringHelper.RemoveSpace(in arg).ToUpper(), 0));
            }
            if (setting.ScatterCorrection >= 1)
            {
                PolyNodes.Add(new RtPolyNode("baseline".ToUpper(), 0));
                if (setting.ScatterCorrection >= 2)
                {
                    PolyNodes.Add(new RtPolyNode("slope".ToUpper(), 0));
                    if (setting.ScatterCorrection >= 3)
                        PolyNodes.Add(new RtPolyNode("parabola".ToUpper(), 0));
                }
            }
            PolyNodes.Add(new RtPolyNode("r2".ToUpper(), 0));
            PolyNodes.Add(new RtPolyNode("expression".ToUpper(), 0));
        }

        protected internal override void PrepareVariable(FunctionTreeNode node, RtPolyNode idNode)
        {
            // Variables starting with AVG# are not per-pixel values; they are collected so Perform
            // can set each one to an area mean.
            var idVar = idNode.Variable;
            if (idVar.StartsWith("AVG#"))
                AvgNodes.Add(idNode);
        }

        public ModelExpression(System.Xml.XmlNode node)
            : base(node)
        {
        }

        protected internal override RtPolyNode[] IdArray()
        {
            return [.. PolyNodes];
        }

        public override bool Inside(float v, int p)
        {
            return false;
        }

        /// <summary>
        /// Writes column p of every row into the variable at the same index, then evaluates the
        /// relation. A frame with more rows than variables makes ElementAt throw, and fewer rows
        /// leave the remaining variables with their previous values.
        /// </summary>
        public bool Evaluate(RtFrame mf, int p)
        {
            for (int i = 0; i < mf.Rows.Value; i++)
            {
                PolyNodes.ElementAt(i).Num = mf[i, p];
            }
            return Parser.EvaluateRelation();
        }

        public override Expression<float> Clone(FunctionParameter parameter)
        {
            ModelExpression modelExpression = (ModelExpression)base.Clone(parameter);
            // Gives the clone an empty variable list instead of the source's nodes, so Prepare has
            // to run on the clone before Evaluate.
            modelExpression.PolyNodes = [];
            return modelExpression;
        }
    }

    public class ConstrainedSpectralUnmixerSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new ConstrainedSpectralUnmixerSegmentation(this);
        }

        public override string Name
        {
            get
            {
                return "UnmixerSegmentation";
            }
        }
    }

    public ConstrainedSpectralUnmixerSegmentation(AbstractSegmentationInfo info)
        : base(info, 50)
    {
        _setting = new ConstrainedSpectralUnmixerSetting(this);
        AddParameter(_segExpressionParameter = new UnxmixingExpressionParameter(false));
        AddOutput("value");
    }

    private RtModuleHolder _holder;

    public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder rtModuleHolder)
    {
        base.Init(rtWorkflow, workflowInfo, node, rtModuleHolder);
        _holder = rtModuleHolder;
        // Must run here, before any Perform, because it builds the variables and the AVG# list
        // that Perform and Evaluate rely on.
        _segExpressionParameter.Prepare(workflowInfo.CameraId, _setting, node);
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        RtFrameStackList allFrames = framesAndRefs.Frames;
        foreach (RtPolyNode avgNode in SegExpression.ModelExpression.AvgNodes)
        {
            // Strips the four-character AVG# prefix to get the property name, so AVG#X looks up X.
            string relativeRoiName = avgNode.Variable[4..];

            // An unknown property name stops segmentation with an exception instead of leaving the
            // variable unset.
            var relativeRoi = Analyse.PropertyFactors.GetByNameRemoveSpace(relativeRoiName) ?? throw new Exception("No such property for average: " + relativeRoiName);
            int rawPropertyIndex = Analyse.PropertyFactors.IndexOf(relativeRoi);

            float avg = 0;
            // Sums the property row at column x of the frame for line y over every pixel, and the
            // division below turns this into the mean: values 2, 4 and 6 give 4. An empty area
            // gives 0/0, which is NaN for float.
            baseArea.ForEveryPixel(
                (x, y) =>
                {
                    var frame = GetRealtimeFrame(allFrames[y]);
                    avg += frame[rawPropertyIndex, x];
                }
            );

            // set as a result
            avgNode.Num = avg / baseArea.Count;
        }

        // Runs only after all AVG# variables are set, so every pixel's evaluation sees the current
        // area means.
        return base.Perform(framesAndRefs, baseArea, segmentationId);
    }

    /// <summary>
    /// With a module holder, reads the model frame stored under the holder's name; without one, it
    /// falls back to the reference frame or the raw frame.
    /// </summary>
    public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        if (_holder != null)
        {
            return frameStack.ModelFrame(_holder.Name);
        }
        else return frameStack.ReferenceOrRawFrame;
    }

    public override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
    {
        return _segExpressionParameter.ModelExpression.Evaluate(mf, i);
    }

    public ConstrainedSpectralUnmixerSegmentation.UnxmixingExpressionParameter SegExpression
    {
        get
        {
            return _segExpressionParameter;
        }
    }

    /// <summary>
    /// The getter always reads the analysis from the setting; the setter only passes the value on
    /// to the base class.
    /// </summary>
    public override Analyse Analyse { get => _setting.Analyse(); set => base.Analyse = value; }

    public ConstrainedSpectralUnmixerSetting GetSetting()
    {
        return _setting;
    }

    private readonly ConstrainedSpectralUnmixerSetting _setting;
}
