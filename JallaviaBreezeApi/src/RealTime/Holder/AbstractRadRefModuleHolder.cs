/*
 * Turns each incoming raw frame block into a radiance or reflectance frame by copying the parent
 * block into a pooled result frame and running a fixed chain on it: an optional
 * dynamic-calibration copy, the subclass's conversion module, saturation, value correction, child
 * holders and an optional averaging module. Subclasses choose the conversion through
 * CreateRtModule and ConvertTo. Optimize narrows the pool, the value-correction pixels and the
 * temperature table to the selected row indices. The same index array is later handed to the
 * conversion module in SetLatestReferences, so it is null there unless Optimize ran first.
 * PoolNewFrame must precede Apply for each frame, because Apply writes into the frame that
 * PoolNewFrame placed on the stack.
 */
using System.Buffers;
using NLog;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Hardware.Device.Devices.Cameras;
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public abstract class AbstractRadRefModuleHolder : RtModuleHolder, AverageRtModule.IAverageRtModuleHolder, RtModuleHolder.IReferencesHolder
    {
        private readonly SaturationRtModule _saturatedRtModule;
        private ValueCorrectionPixels _valueCorrectionPixels;
        private readonly int _cameraId;
        /// <summary>
        /// Row indices picked by Optimize; null until then, and passed as is to the conversion
        /// module on each reference update.
        /// </summary>
        private int[] _optimizedIncIdxArray;
        private AbstractRadRefRtModule _radRefRtModule;
        private ValueCorrectionRtModule _valueCorrectionRtModule;
        private ContinuousCalibration _dynamicCalibration;
        private readonly TemperatureAdjustment _temperatureAdjustment;
        private AverageRtModule averageRtModule;

        protected abstract RtWorkflow.ReferenceConvertTo ConvertTo();

        protected abstract AbstractRadRefRtModule CreateRtModule(ValueCorrectionPixels valueCorrectionPixels,
            IntegrationTimes integrationTimes, bool checkMaxValue, int baseLineOffset,
            RtWorkflow.ReferenceConvertTo convertTo, bool useDarkRefAfter);

        public AbstractRadRefModuleHolder(BandCount frameRows, LineWidth frameColumns, BandNames bandNames, MaxSignal maxSignal, WorkflowInfo workflowInfo, ReferenceHandler referenceHandler, int chunks, int blocks, bool keepFramesInPool, RtWorkflow workflow, IntegrationTimes integrationTimes, SaturationRtModule saturatedRtModule, bool checkMaxValue, string name) : base(name)
        {
            // The two pool kinds take different sizing arguments: the fixed pool is sized by
            // chunks and blocks, the other by blocks and a fixed count.
            if (!keepFramesInPool)
            {
                this.framePool = new RtFramePoolFixed(frameRows, frameColumns, bandNames, chunks, blocks);
            }
            else
            {
                this.framePool = new RtFramePool(frameRows, frameColumns, bandNames, blocks, 300);
            }
            _saturatedRtModule = saturatedRtModule; 
            // A frame is borrowed only to size the value-correction pixels and is returned at
            // once. Value correction is switched on only when the workflow asks for it, the frame
            // has more than three rows and the maximum signal exceeds 1000.
            var initFrame = framePool.Frame(0);
            _valueCorrectionPixels = new ValueCorrectionPixels(initFrame, workflow.ApplyValueCorrection && frameRows.Value > 3 && maxSignal.Value > 1000f);
            initFrame.ReleaseIntoPool();

            _cameraId = workflowInfo.Camera?.CameraId ?? 0;
            // The baseline offset applies only when converting to reflectance; otherwise 0 is
            // passed, which also keeps GetRange out of its first branch.
            var baseLineOffset = workflowInfo.ConvertTo == RtWorkflow.ReferenceConvertTo.Reflectance ? workflowInfo.BaseLineOffset : 0;
            _radRefRtModule = CreateRtModule(_valueCorrectionPixels, integrationTimes, checkMaxValue, baseLineOffset,
                workflow.ConvertTo, workflow.UseDarkRefAfter);
            // When a stray-light manager exists, its matrix is rebuilt for the first integration
            // time and this frame geometry before the conversion module is pointed at it.
            if (workflow.StrayLightManager != null)
            {
                workflow.StrayLightManager.UpdateStrayLightMatrix(integrationTimes[0], frameColumns, frameRows, maxSignal, blocks);
                _radRefRtModule.StrayLightFrame = workflow.StrayLightManager;
            }
            var adjustment = workflowInfo.TemperatureAdjustment;
            // Temperature adjustment is created only with a table and a positive allowed
            // difference; otherwise the field stays null and every later call on it is skipped.
            if (adjustment != null && workflowInfo.TemperatureDiff > 0)
            {
                _temperatureAdjustment = new TemperatureAdjustment(adjustment, workflowInfo.TemperatureDiff, frameColumns, blocks);
            }
            _valueCorrectionRtModule = new ValueCorrectionRtModule(_valueCorrectionPixels);
            RealtimeVariables.Add(new RtBasicVariable(this, Name, GetRange(workflow, baseLineOffset, workflowInfo.ReferenceType, this.ConvertTo(), maxSignal), true));

            // Dynamic calibration casts the conversion module to ReflectanceRtModule, so a
            // subclass whose CreateRtModule returns another type throws InvalidCastException here
            // when DynCalEnable is set.
            if (workflowInfo.DynCalEnable)
            {
                _dynamicCalibration = new ContinuousCalibration(
                    (ReflectanceRtModule)this._radRefRtModule,
                    workflowInfo, frameRows, frameColumns, bandNames, maxSignal, blocks, chunks, referenceHandler);
            }

        }
        /// <summary>
        /// Picks the value range for the registered variable. A positive baseline offset gives [0,
        /// offset], e.g. offset 500 gives {0, 500}; radiance output or a white-based reference
        /// takes the histogram range for a top of 1; anything else uses the maximum signal.
        /// </summary>
        private static float[] GetRange(RtWorkflow workflow, int baseLineOffset,
            RtFramePredictor.ReferenceTypeEnum referenceType, RtWorkflow.ReferenceConvertTo referenceConvertTo,
            MaxSignal maxSignal)
        {
            if (baseLineOffset > 0)
            {
                return new float[] { 0, baseLineOffset };
            }
            else if (referenceConvertTo.Equals(RtWorkflow.ReferenceConvertTo.Radiance))
            {
                return workflow.Histogram.GetRange(1f);
            }
            else if (RtReference.UsingWhite(referenceType))
            {
                return workflow.Histogram.GetRange(1f);
            }
            else
            {
                return workflow.Histogram.GetRange(maxSignal.Value);
            }
        }

        public ContinuousCalibration ContinuousCalibration => _dynamicCalibration;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Does nothing after CleanUp. The conversion module returns the reference frame it built;
        /// that frame is written back into references and shared with the temperature adjustment,
        /// so its next Check uses that white temperature. The dark-based pixel mask is rebuilt only
        /// when calculatePixelMask is true.
        /// </summary>
        public void SetLatestReferences(RtReference references, int blocks, bool calculatePixelMask)
        {
            if (_radRefRtModule != null)
            {
                references.RefFrame = _radRefRtModule.SetLatestReferences(references, blocks,
                    _optimizedIncIdxArray, _cameraId, references.MeasurementIntegrationTime);
                if (_temperatureAdjustment != null)
                {
                    _temperatureAdjustment.RefFrame = references.RefFrame;
                }
                if (calculatePixelMask)
                {
                    _valueCorrectionRtModule.SetLatestReferences(references, blocks, _cameraId);
                }
            }
        }

        /// <summary>
        /// Works on one block. The parent's block is copied into the reflectance frame's matrix, so
        /// the parent stays untouched. Dynamic calibration takes its copy before conversion, and
        /// each later step edits the same matrix in place. Child holders receive the reflectance
        /// frame as their parent, and averaging runs last on the final values. The null return
        /// means the result is read through GetResultFrame.
        /// </summary>
        public override FloatMatrix Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            var currentRtFrame = frameStack.ReflectanceFrame;
            var block = blockInfo.Block;
            var targetFloatMatrix = currentRtFrame.GetMatrix(block);
            targetFloatMatrix.CopyFrom(parentFrame.GetMatrix(block));
            _dynamicCalibration?.Copy(currentRtFrame, block, blockInfo.Chunk);
            _radRefRtModule.Apply(targetFloatMatrix, block);
            this._saturatedRtModule?.Apply(targetFloatMatrix, blockInfo);
            _valueCorrectionRtModule.Apply(targetFloatMatrix, block);
            for (var i = 0; i < Holders.Count; i++)
            {
                Holders[i].Apply(frameStack, currentRtFrame, blockInfo);
            }

            averageRtModule?.Apply(targetFloatMatrix, block);
            return null;
        }

        public override RtFrame GetResultFrame(RtFrameStack frameStack)
        {
            return frameStack.ReflectanceFrame;
        }

        /// <summary>
        /// Places a fresh pooled frame for this chunk on the stack before Apply fills it, then
        /// updates the frame number, the dynamic-calibration line check and the temperature factors
        /// from the frame's pixel line.
        /// </summary>
        public override void PoolNewFrame(RtFrameStack frameStack, Jallavia.Breeze.Api.Frames.Frame frame, int chunk, int blocks)
        {
            frameStack.ReflectanceFrame = framePool.Frame(chunk);
            _radRefRtModule.SetFrameNumber(frameStack.FrameNumber);
            _dynamicCalibration?.CheckLine(true);
            _temperatureAdjustment?.Check(frameStack.PixelLine);
        }

        /// <summary>
        /// Narrows the pool to the chosen rows, re-initialises the value-correction pixels on a
        /// borrowed frame of the new shape, and cuts the temperature table down to the same rows.
        /// </summary>
        public override void Optimize(int[] optimizedIncIdxArray)
        {
            _optimizedIncIdxArray = optimizedIncIdxArray;
            framePool.Optimize(optimizedIncIdxArray);
            var initFrame = framePool.Frame(0);
            _valueCorrectionPixels.Initiate(initFrame, optimizedIncIdxArray);
            initFrame.ReleaseIntoPool();
            _temperatureAdjustment?.Optimize(optimizedIncIdxArray);
        }

        public void SetAverageRtModule(AverageRtModule averageRtModule)
        {
            this.averageRtModule = averageRtModule;
        }

        /// <summary>
        /// After this, Apply and PoolNewFrame would dereference null fields, so the holder must not
        /// be used again; dynamic calibration is stopped before it is dropped.
        /// </summary>
        public override void CleanUp()
        {
            base.CleanUp();
            if (_radRefRtModule != null)
            {
                _radRefRtModule.CleanUp();
                _radRefRtModule = null;
            }
            _valueCorrectionRtModule = null;
            _valueCorrectionPixels = null;

            if (_dynamicCalibration != null)
            {
                _dynamicCalibration.Stop();
                _dynamicCalibration = null;
            }
        }

        /// <summary>
        /// Holds a per-band table of two coefficients (a, b) and writes the per-band factor
        /// (a*Twhite + b)/(a*Tcamera + b) into the reference frame's temperature matrix, filling
        /// every column of a band with the same value.
        /// </summary>
        public class TemperatureAdjustment
        {
            public RefFrame RefFrame;
            private Matrix<float> _matrix;
            private readonly float _maxDiff;
            private readonly LineWidth _frameColumns;
            private readonly int _blocks;

            public TemperatureAdjustment(float[,] adjustment, float maxDiff, LineWidth frameColumns, int blocks)
            {
                _matrix = CreateMatrix.DenseOfArray(adjustment);
                _maxDiff = maxDiff;
                _frameColumns = frameColumns;
                _blocks = blocks;
            }

            public void Optimize(int[] optimizedIncIdxArray)
            {
                // Keeps only the listed rows in the listed order, e.g. indices {2, 5} on a 10-row
                // table give a 2-row table, so band i of the optimized frame maps to row i.
                _matrix = GetRows(_matrix, optimizedIncIdxArray);
            }

            private static Matrix<float> GetRows(Matrix<float> source, int[] rows)
            {
                var result = CreateMatrix.Dense<float>(rows.Length, source.ColumnCount);
                for (var i = 0; i < rows.Length; i++)
                {
                    for (var j = 0; j < source.ColumnCount; j++)
                    {
                        result[i, j] = source[rows[i], j];
                    }
                }
                return result;
            }
            /// <summary>
            /// Camera temperature the factors were last computed for. It starts at 0, so the first
            /// recompute happens once the camera reading differs from 0 by more than the allowed
            /// difference.
            /// </summary>
            private float _temperature;

            public void Check(PixelLineWithTimestamp pixelLine)
            {
                var refFrame = RefFrame;
                // Skips when no reference is set or the white temperature is not positive; the
                // negated comparison also skips NaN.
                if (refFrame == null || !(refFrame.WhiteTemperature > 0))
                {
                    return;
                }
                var temperature = (float)pixelLine.Temperature;
                // Recomputes only when the camera has drifted more than _maxDiff from the last
                // applied temperature, e.g. with _maxDiff 0.5 a move from 30.0 to 30.4 keeps the
                // old factors.
                if (Math.Abs(temperature - _temperature) > _maxDiff)
                {
                    Logger.Info($"Updating temperature adjustment: white ref = {RefFrame.WhiteTemperature}, camera = {temperature}");
                    if (RefFrame.TempAdjustmentMatrix == null)
                    {
                        // The output matrix is created lazily with one row per table row, so its
                        // band count follows Optimize.
                        var bands = new BandCount(_matrix.RowCount);
                        RefFrame.TempAdjustmentMatrix = new RtFrame(bands, _frameColumns, BandNames.FromIndex(bands.Value), _blocks);
                    }
                    for (var i = 0; i < _matrix.RowCount; i++)
                    {
                        var a = _matrix[i, 0];
                        var b = _matrix[i, 1];
                        // Example: a 0.01, b 1, white 30 and camera 40 give 1.3 / 1.4 ≈ 0.929.
                        var y = (a * RefFrame.WhiteTemperature + b) / (a * temperature + b);

                        for (int j = 0; j < _frameColumns.Value; j++)
                        {
                            RefFrame.TempAdjustmentMatrix[i, j] = y;
                        }
                    }
                    _temperature = temperature;
                }
            }
        }
    }
}
