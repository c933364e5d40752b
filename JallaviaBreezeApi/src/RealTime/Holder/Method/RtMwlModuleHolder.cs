/*
 * Finds, for each pixel, the deepest absorption between two wavelengths and reports where it lies
 * and how deep it is. The band range is resolved once from wavelengths parsed out of the band
 * names. For each column, ApplyLocal pretreats the block in place, removes the continuum over that
 * range into a per-thread buffer, and takes the buffer's minimum. It writes the matching
 * wavelength into row 0 and one minus the minimum into row 1. Result frames come from this
 * holder's own frame pool instead of the base pooling.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Usgs;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Minimum wavelength mapping per pixel, as MwlDescriptor does for a sample's profile: row 0 is
    /// the wavelength and row 1 the depth of the deepest point of the pretreated spectrum between
    /// "from" and "to" (Base module, nm) after removing a straight continuum between the two ends.
    /// </summary>
    public class RtMwlModuleHolder : RtModelModuleHolder
    {
        private readonly RtModelFramePool _framePool;

        /// <summary>
        /// Wavelength of each band, indexed by band row.
        /// </summary>
        private readonly float[] _wavelengths;

        /// <summary>
        /// First band of the range, inclusive.
        /// </summary>
        private readonly int _first;

        /// <summary>
        /// Last band of the range, inclusive. The buffer length is _last - _first + 1, so a range
        /// from 10 to 20 gives 11 entries.
        /// </summary>
        private readonly int _last;

        // One continuum-removed buffer per worker thread.
        private readonly Vector<float>[] _removed;

        public RtMwlModuleHolder(Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameter,
            BandCount bandCount, LineWidth frameColumns, BandNames bandNames, int blocks, int threads,
            SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            RtModelParameters.RtModuleSetup setup = modelParameter.Model.GetModule("Base");
            _wavelengths = bandNames.ToFloatArray();
            (_first, _last) = MwlDescriptor.BandRange(_wavelengths, setup.GetScalarFloat("from", 2100),
                setup.GetScalarFloat("to", 2300));
            // One buffer per thread, because each column's continuum-removed values are
            // overwritten in it.
            _removed = Enumerable.Range(0, threads).Select(_ => Vector<float>.Build.Dense(_last - _first + 1))
                .ToArray();
            // This pool supplies the result frames handed out in PoolNewFrame.
            _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames,
                RtModelFrame.ModelFrameType.Quantification, 300);
            int index = 0;
            // At most two property factors are taken, and they map by order to row 0 (wavelength)
            // and row 1 (depth).
            foreach (var variable in analyse.PropertyFactors.Take(2))
                RealtimeVariables.Add(new RtVariable(this, variable, index++));
            if (pretreatments != null)
                PreProcessingModules.AddRange(pretreatments);
        }

        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            // Fixed names that match the two rows written in ApplyLocal.
            return ["wavelength", "depth"];
        }

        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            var matrix = preProcessingFrame.GetMatrix(block);
            for (int i = 0; i < PreProcessingModules.Count; i++)
                PreProcessingModules[i].Apply(matrix, block);

            Vector<float> removed = _removed[blockInfo.Thread];
            var results = resultFrame.GetMatrix(block);
            for (int col = 0; col < matrix.Columns; col++)
            {
                // Fills the buffer for this column only, covering bands _first through _last.
                ContinuumRemoval.RemoveContinuum(matrix.Matrix, _first, _last, removed, col);
                int min = removed.MinimumIndex();
                // The buffer starts at band _first, so the index is offset by it. A minimum at
                // index 4 with _first 10 reports the wavelength of band 14.
                results[0, col] = _wavelengths[_first + min];
                // The depth is one minus the minimum value, so a minimum of 0.85 gives a depth of
                // 0.15.
                results[1, col] = 1 - removed[min];
            }
        }

        public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            // Adds a frame from this holder's own pool instead of calling the base.
            frameStack.AddModelFrame(_framePool.Frame(chunk));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _framePool.CleanUp();
        }
    }
}
