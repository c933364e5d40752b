using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Variable;
using Frame = Jallavia.Breeze.Api.Frames.Frame;

namespace Jallavia.Breeze.Api.RealTime
{
    /// <summary>
    /// One step of the per-line processing tree: it takes frames for each line from its pool into
    /// the frame stack (PoolNewFrame), fills them block by block from its parent's frame (Apply) and
    /// then runs its child holders on the result.
    /// </summary>
    public abstract partial class RtModuleHolder
    {
        protected RtFramePool? framePool;

        protected RtModuleHolder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// The key of the holder's frames in a frame stack.
        /// </summary>
        public virtual string Id => Name;

        /// <summary>
        /// The variables the holder offers for display, the first one being its main value.
        /// </summary>
        public List<RtBasicVariable> RealtimeVariables { get; } = new();

        /// <summary>
        /// Run in order after this holder on the frame it produced.
        /// </summary>
        public List<RtModuleHolder> Holders { get; } = new();

        /// <summary>
        /// Processes one block of the line; returns the result matrix of the block, or null for
        /// holders whose result is a whole frame (see GetResultFrame).
        /// </summary>
        public abstract FloatMatrix? Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo);

        public abstract RtFrame? GetResultFrame(RtFrameStack frameStack);

        public virtual void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            if (framePool != null)
            {
                frameStack.AddFrame(Id, framePool.Frame(chunk));
            }
        }

        /// <summary>
        /// The frames hold only the bands of optimizedIncIdxArray from now on.
        /// </summary>
        public virtual void Optimize(int[] optimizedIncIdxArray)
        {
            framePool?.Optimize(optimizedIncIdxArray);
        }

        /// <summary>
        /// Runs the holder (without its place in the tree) on a frame of its own, e.g. one object's
        /// average spectrum, and returns the result of the first block.
        /// </summary>
        public virtual FloatMatrix ApplyAndReturnOutsideOfHolderHierarchy(RtFrame frame)
        {
            var frameStack = new RtFrameStack(null) { RawFrame = frame };
            PoolNewFrame(frameStack, frame, 0, frame.Blocks);
            var blockInfo = new BlockInfo(frameStack, 0, 0, 0, 1);
            blockInfo.ResetSaturated(frame.GetMatrix(0));
            return Apply(frameStack, frame, blockInfo) ?? GetResultFrame(frameStack)!.GetMatrix(0);
        }

        /// <summary>
        /// Only holders that average their frames take the module; for the others this does nothing.
        /// </summary>
        public void SetAverageRtModule(AverageRtModule? averageRtModule)
        {
            if (this is AverageRtModule.IAverageRtModuleHolder holder)
            {
                holder.SetAverageRtModule(averageRtModule!);
            }
        }

        /// <summary>
        /// The child holders are cleaned by the functions that own them.
        /// </summary>
        public virtual void CleanUp()
        {
            framePool?.CleanUp();
        }

        public override string ToString() => Name;
    }
}
