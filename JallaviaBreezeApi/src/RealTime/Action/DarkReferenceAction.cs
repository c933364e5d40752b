/*
 * Takes a dark reference during prediction. When the reference handler is in its Predicting state,
 * Perform closes the camera shutter, pauses, records the dark reference through the handler and
 * reopens the shutter. In any other state the call does nothing.
 */
using System;
using System.Threading;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.References;

namespace Jallavia.Breeze.Api.RealTime.Action;

public class DarkReferenceAction : AbstractActionFunction
{
    public DarkReferenceAction(AbstractBreezeFunctionInfo info) : base(info)
    {
    }

    public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var rh = framesAndRefs.ReferenceHandler;
        if (rh.State != ReferenceHandler.RuntimeState.Predicting)
            return;
        try
        {
            framesAndRefs.Camera.CloseShutter();
            // Blocks the calling thread for 300 ms between closing the shutter and taking the
            // reference.
            Thread.Sleep(300);
            rh.TakeDarkReference(null, framesAndRefs.Camera, ReferenceHandler.ReferenceAction.Take);
        }
        finally
        {
            // Runs in the finally block, so the shutter is reopened even when taking the reference
            // throws.
            framesAndRefs.Camera.OpenShutter();
        }
    }

    public class DarkReferenceActionInfo : AbstractActionInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new DarkReferenceAction(this);
        }

        public override string Name => "DarkReferenceAction";
    }
}
