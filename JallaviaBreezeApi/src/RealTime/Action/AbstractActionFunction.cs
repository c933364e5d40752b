/*
 * Base for real-time action functions: each subclass receives its function info through the
 * constructor and implements Perform, which gets the tree node, the current sample, camera frames
 * and references, and the spatial object.
 */
using System;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Action;

public abstract class AbstractActionFunction : AbstractBreezeFunction
{
    public abstract void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject);

    protected AbstractActionFunction(AbstractBreezeFunctionInfo info) : base(info)
    {
    }
}
