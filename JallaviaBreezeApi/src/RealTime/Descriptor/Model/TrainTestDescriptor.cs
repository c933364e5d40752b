/*
 * Descriptor built through its nested info class under the name "TrainTest", declaring one output
 * and ignoring every input that Perform receives.
 */
using Newtonsoft.Json;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.Image;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

/// <summary>
/// Produces no value of its own and always returns one zero.
/// </summary>
public sealed class TrainTestDescriptor : AbstractDescriptor
{
    public TrainTestDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        // The one declared output lines up with the one-element array that Perform returns.
        AddOutput("value");
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs,
        ISpatialObject spatialObject)
    {
        // A new array is allocated on each call, so a caller that writes into the result cannot
        // change what later calls return.
        return new float[1];
    }

 
    public class TrainTestDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new TrainTestDescriptor(this);
        }

        public override string Name => "TrainTest";
    }
}
