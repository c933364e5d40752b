/*
 * Computes its single "value" output by handing data to a user-chosen Python script through
 * PythonHelper. Three parameters are registered: the script file, a type switch, and the
 * interpreter, which GetPythonExecutable resolves. The type switch decides whether the script
 * receives one averaged profile for the sample or per-pixel frame data for the spatial object.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class PythonScriptDescriptor : AbstractDescriptor
    {
        private readonly FileParameter selectedFile;

        private readonly FileParameter interpreterFile;
        private readonly PlsPredClassificationDescriptor.TypeParameter typeParameter;

        public PythonScriptDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(selectedFile = new FileParameter("file", ""));

            AddParameter(typeParameter = new PlsPredClassificationDescriptor.TypeParameter());

            AddParameter(interpreterFile = new FileParameter("interpreter", ""));

            AddOutput("value");
        }

        public PlsPredClassificationDescriptor.TypeParameter TypeParameter => typeParameter;

        /// <summary>
        /// When typeParameter.Object is set, the sample path's average profile is sent as a single
        /// line; otherwise each pixel of spatialObject is written from the reference or raw frames.
        /// The cast requires the returned frame list to be a List&lt;RtFrame&gt; at run time.
        /// </summary>
        public override float[] Perform(DescriptorTreeNode node, Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            if (typeParameter.Object)
            {
                return PythonHelper.ExecutePythonScript(interpreterFile.ValueStr, selectedFile.ValueStr,
                    sample.SamplePath.GetAverageProfile());
            }

            return PythonHelper.ExecutePythonScript(interpreterFile.ValueStr, selectedFile.ValueStr,
                (List<RtFrame>)framesAndRefs.Frames.ReferenceOrRawFrameList(), spatialObject);
        }

        /// <summary>
        /// Registers the descriptor under the name "PythonScript"; each CreateFunction call builds
        /// a new descriptor bound to this info.
        /// </summary>
        public class PythonScriptDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new PythonScriptDescriptor(this);
            }

            public override string Name => "PythonScript";
        }
    }
}
