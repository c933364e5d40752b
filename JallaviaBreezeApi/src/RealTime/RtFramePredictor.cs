using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Hardware.Device.Util;
using NLog;
using RawFrame = Jallavia.Breeze.Api.Frames.RawFrame;

namespace Jallavia.Breeze.Api.RealTime
{
    /// <summary>
    /// Runs camera lines through the module holders of a workflow: each batch of frames (one per
    /// chunk) gets a frame stack, every holder pools its frame into it, and the workers then apply
    /// the holder tree block by block, the renderer drawing each block after it.
    /// </summary>
    public partial class RtFramePredictor : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public enum ReferenceTypeEnum
        {
            None,
            OnlyDark,
            OnlyWhite,
            Both,
            NoRef = None,
            Dark = OnlyDark
        }

        /// <summary>
        /// Draws one block of a predicted frame stack, called by the worker that predicted it.
        /// </summary>
        public interface IRenderer
        {
            void Apply(RtFrameStack frameStack, BlockInfo blockInfo);
        }

        public static int DefaultThreadCount { get; set; } = Environment.ProcessorCount;

        /// <summary>
        /// Blocks per thread a line is split into.
        /// </summary>
        public static int DefaultBlockFactor { get; set; } = 2;

        private readonly RtWorkersWithBarrier _workers;
        private readonly PredictWork _work;
        private RtReference? _references;

        public RtWorkflow Workflow { get; }
        public WorkflowInfo WorkflowInfo { get; }
        public BandCount BandCount { get; }
        public LineWidth LineWidth { get; }
        public BandNames BandNames { get; }
        public ReferenceHandler? ReferenceHandler { get; }
        public EvaluationTree AnalyseTree { get; set; }
        public int Chunks { get; }
        public int Threads { get; }
        public int Blocks { get; }
        public RtRawModuleHolder RawHolder { get; }

        /// <summary>
        /// Every holder of the tree, parents before their children, the raw holder first.
        /// </summary>
        public List<RtModuleHolder> HolderList { get; } = new();

        public IRenderer? Renderer { get; set; }

        private void AddToHolderList(RtModuleHolder holder)
        {
            HolderList.Add(holder);
            foreach (var child in holder.Holders)
            {
                AddToHolderList(child);
            }
        }

        /// <summary>
        /// The reference type named (case ignored); no name gives the default.
        /// </summary>
        public static ReferenceTypeEnum ParseReferenceType(string? referenceType, ReferenceTypeEnum defaultType)
        {
            return string.IsNullOrEmpty(referenceType)
                ? defaultType
                : Enum.Parse<ReferenceTypeEnum>(referenceType, true);
        }

        /// <summary>
        /// Predicts one frame stack per frame (at most Chunks frames). The references are handed to
        /// the reference holders when they are not the ones set last.
        /// </summary>
        public List<RtFrameStack> Apply(List<RawFrame> frames, RtReference references, IBreezeProgress? pManager = null)
        {
            SetReferences(references);
            _work.Clear();
            var frameStacks = new List<RtFrameStack>(frames.Count);
            for (var chunk = 0; chunk < frames.Count; chunk++)
            {
                var frameStack = new RtFrameStack(frames[chunk]);
                foreach (var holder in HolderList)
                {
                    holder.PoolNewFrame(frameStack, frames[chunk], chunk, Blocks);
                }
                _work.Add(frameStack);
                frameStacks.Add(frameStack);
            }
            _workers.Apply(_work, Blocks);
            pManager?.IncStep(frames.Count);
            return frameStacks;
        }

        public void ApplyBlock(RtFrameStack frameStack, BlockInfo blockInfo)
        {
            RawHolder.Apply(frameStack, null!, blockInfo);
            Renderer?.Apply(frameStack, blockInfo);
        }

        private void SetReferences(RtReference references)
        {
            if (ReferenceEquals(references, _references) || !WorkflowInfo.UseReferences)
            {
                return;
            }
            references.ValidateReferences(WorkflowInfo.Camera?.CameraId, WorkflowInfo.ReferenceType);
            foreach (var holder in HolderList.OfType<RtModuleHolder.IReferencesHolder>())
            {
                holder.SetLatestReferences(references, Blocks, true);
            }
            _references = references;
        }

        /// <summary>
        /// The references recorded with the measurement are the ones its frames are converted with.
        /// </summary>
        public void SetMeasurementForReuse(Measurement measurement)
        {
            SetReferences(new RtReference(measurement));
        }

        /// <summary>
        /// The holder converting with the references, or the raw holder when there is none.
        /// </summary>
        public RtModuleHolder ReferenceHolder()
        {
            return HolderList.FirstOrDefault(h => h is RtModuleHolder.IReferencesHolder) ?? RawHolder;
        }

        /// <summary>
        /// The first holder that averages its frames, else the reference holder.
        /// </summary>
        public RtModuleHolder AverageHolder()
        {
            return HolderList.FirstOrDefault(h => h is AverageRtModule.IAverageRtModuleHolder) ?? ReferenceHolder();
        }

        /// <summary>
        /// The main variable of the first model holder, else that of the reference holder.
        /// </summary>
        public RtBasicVariable DefaultVariable()
        {
            var holder = HolderList.FirstOrDefault(h => h is RtModelModuleHolder && h.RealtimeVariables.Count > 0) ?? ReferenceHolder();
            return holder.RealtimeVariables[0];
        }

        public RtModelModuleHolder? GetHolderByAnalyseId(string analyseUid)
        {
            return HolderList.OfType<RtModelModuleHolder>().FirstOrDefault(h => h.Analyse.Uid == analyseUid);
        }

        public void Dispose()
        {
            _workers.Dispose();
            foreach (var holder in HolderList)
            {
                holder.CleanUp();
            }
        }
    }
}
