/*
 * Builds the predictor and its holder tree. The raw holder is the root; when the workflow converts
 * with references, a radiance or reflectance holder hangs under it, with an absorbance holder
 * below that when asked for. The workflow's own holders go under the last of these. The finished
 * tree is flattened into HolderList, parents first, and only then are the workers created and the
 * first references set.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.RealTime
{
    public partial class RtFramePredictor
    {
        /// <summary>
        /// The raw holder is the root; the holders the workflow's analyse tree builds run on its frame.
        /// </summary>
        public RtFramePredictor(IBreezeProgress pManager, RtWorkflow workflow, WorkflowInfo workflowInfo,
            BandCount bandCount, LineWidth lineWidth, BandNames bandNames, RgbBands rgbBands, MaxSignal maxSignal,
            IntegrationTime.IntegrationTimes integrationTimes, ReferenceHandler? referenceHandler, int chunks,
            Action<Exception>? errorEventHandler)
        {
            Workflow = workflow;
            WorkflowInfo = workflowInfo;
            BandCount = bandCount;
            LineWidth = lineWidth;
            BandNames = bandNames;
            ReferenceHandler = referenceHandler;
            Chunks = chunks;
            Threads = Math.Max(1, DefaultThreadCount);
            // At least one column per block.
            Blocks = Math.Min(Threads * Math.Max(1, DefaultBlockFactor), lineWidth.Value);

            RawHolder = new RtRawModuleHolder(bandCount, lineWidth, bandNames, maxSignal, chunks, Blocks,
                workflowInfo.KeepRawFramesInPool(workflow));
            // With references the raw frames are converted first (reflectance, then absorbance when
            // asked for, or radiance); the workflow's holders work on the last conversion.
            RtModuleHolder parent = RawHolder;
            var convertTo = workflowInfo.GetConvertTo();
            if (convertTo is RtWorkflow.ReferenceConvertTo.Reflectance or RtWorkflow.ReferenceConvertTo.Absorbance
                or RtWorkflow.ReferenceConvertTo.Radiance)
            {
                // Without a live average the held lines are averaged from their frames, so they are kept.
                var keepInPool = workflow.HasSegmentation || !workflowInfo.LiveAverage;
                // Radiance gets the radiance holder, while both Reflectance and Absorbance get the
                // reflectance holder. In these branches referenceHandler is taken to be non-null.
                RtModuleHolder radRef = convertTo == RtWorkflow.ReferenceConvertTo.Radiance
                    ? new RtRadianceModuleHolder(bandCount, lineWidth, bandNames, maxSignal, workflowInfo, referenceHandler!,
                        chunks, Blocks, keepInPool, workflow, integrationTimes)
                    : new RtReflectanceModuleHolder(bandCount, lineWidth, bandNames, maxSignal, workflowInfo, referenceHandler!,
                        chunks, Blocks, keepInPool, workflow, integrationTimes);
                parent.Holders.Add(radRef);
                parent = radRef;
                // Absorbance is built on top of the reflectance holder, so it becomes the parent
                // of the workflow's holders.
                if (convertTo == RtWorkflow.ReferenceConvertTo.Absorbance)
                {
                    var absorbance = new RtAbsorbanceModuleHolder(bandCount, lineWidth, bandNames, chunks, Blocks, keepInPool, 300);
                    parent.Holders.Add(absorbance);
                    parent = absorbance;
                }
            }
            // Each holder the helper yields is attached under the current parent, which is the raw
            // holder when there is no conversion.
            foreach (var holder in new RtWorkflowHelper(pManager, this))
            {
                parent.Holders.Add(holder);
            }
            // The tree is walked once here, so every holder must already be attached; a holder
            // added afterwards would be missing from HolderList and would get no frames pooled.
            AddToHolderList(RawHolder);

            _work = new PredictWork(this);
            // Without an error handler, worker failures are only logged.
            _workers = new RtWorkersWithBarrier(Threads, errorEventHandler ?? (e => Logger.Error(e, "Prediction failed")));
            if (referenceHandler != null)
            {
                // This comes after HolderList is built, because SetReferences reaches the
                // reference holders through that list.
                SetReferences(referenceHandler.References);
            }
            Logger.Debug($"Predictor: {chunks} chunks, {Threads} threads, {Blocks} blocks, {HolderList.Count} holders");
        }
    }
}
