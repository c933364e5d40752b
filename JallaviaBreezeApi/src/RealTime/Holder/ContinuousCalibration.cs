/*
 * Keeps a white calibration up to date from live frames. Copy places each chunk's block into a
 * buffer of line frames and adds it to a running sum in averageFrame. CheckLine reports when the
 * buffer is full; it then turns the sum into a per-pixel mean and sample standard deviation. For
 * columns whose relative deviation stays under the threshold in every band, it copies the buffered
 * lines into dynCalReference and periodically rewrites the reflectance module's inverse reference.
 * SaveReference writes dynCalReference, and Stop pushes buffered columns into the handler's white
 * reference.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Single;
using NLog;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public class ContinuousCalibration
    {
        /// <summary>
        /// Assigned to the most recently constructed instance at the end of the constructor; stays
        /// null until one is built.
        /// </summary>
        public static ContinuousCalibration Instance;
        private readonly ReflectanceRtModule _reflectanceRtModule;

        private readonly int _chunksOffset;
        private readonly ReferenceHandler _referenceHandler;
        private readonly ICamera _camera;
        /// <summary>
        /// Starts at -1 so the first CheckLine raises it to 0; after a full buffer it is reset to
        /// 0, and in CalcAverageAndStd it equals the buffer length, which serves as the sample
        /// count.
        /// </summary>
        private int dynamicMatrixIndex = -1;
        private readonly RtFrame[] dynamicFrames;
        private readonly float _threshold;
        private readonly int _nbBlockSaved;
        private readonly RtFrame diffFrame;
        private readonly RtFrame stdFrame;
        private readonly RtFrame averageFrame;
        private readonly RtFrame storedAverageFrame;
        /// <summary>
        /// One row per column holding how many accepted sets have been written into dynCalReference
        /// for that column since its last inverse-reference update (0 up to _nbBlockSaved - 1).
        /// </summary>
        private readonly RtFrame blockIndexFrame;

        private readonly WhiteDynCalReference dynCalReference;
        /// <summary>
        /// One row per column counting completed inverse-reference updates; Stop only copies
        /// columns where this is above zero.
        /// </summary>
        private readonly RtFrame _updateCounter;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public ContinuousCalibration(ReflectanceRtModule reflectanceRtModule, WorkflowInfo workflowInfo, BandCount frameRows, LineWidth frameColumns, BandNames bandNames, MaxSignal maxSignal, int blocks, int chunks, ReferenceHandler referenceHandler)
        {
            _reflectanceRtModule = reflectanceRtModule;
            _chunksOffset = chunks - 1;
            _referenceHandler = referenceHandler;
            _camera = workflowInfo.Camera;
            // Buffer length is DynCalLines rounded down to a multiple of chunks, e.g. 10 lines
            // with 4 chunks gives 8 frames.
            dynamicFrames = new RtFrame[workflowInfo.DynCalLines - workflowInfo.DynCalLines %chunks];
            for (int i = 0; i < dynamicFrames.Length; i++)
            {
                dynamicFrames[i] = new RtFrame(frameRows, frameColumns, bandNames, blocks);
            }

            _threshold = workflowInfo.DynCalThreshold;
            _nbBlockSaved = workflowInfo.DynCalNbBlockSaved;
            diffFrame = new RtFrame(frameRows, frameColumns, bandNames, blocks);
            stdFrame = new RtFrame(frameRows, frameColumns, bandNames, blocks);
            averageFrame = new RtFrame(frameRows, frameColumns, bandNames, blocks);
            storedAverageFrame = new RtFrame(frameRows, frameColumns, bandNames, blocks);
            blockIndexFrame = new RtFrame(new BandCount(1), frameColumns, BandNames.FromIndex(1), blocks);
            _updateCounter = new RtFrame(new BandCount(1), frameColumns, BandNames.FromIndex(1), blocks);
            var initialRefs = new List<RawFrame>();
            // dynCalReference holds _nbBlockSaved groups of buffer-length frames, e.g. 8 frames
            // and 3 saved blocks give 24 frames, indexed in UpdateWhiteReferenceWithinThreshold as
            // group * bufferLength + line.
            for (var i = 0; i < dynamicFrames.Length*_nbBlockSaved; i++)
            {
                initialRefs.Add(new ShortFrame(frameRows, frameColumns, bandNames));
            }

            dynCalReference = new WhiteDynCalReference(initialRefs, maxSignal, _referenceHandler.MeasurementSettings);
            Logger.Info($"Enabled, lines={workflowInfo.DynCalLines}, threshold={_threshold}, blocks={_nbBlockSaved}");
            Instance = this;
        }

        public WhiteDynCalReference DynCalReference => dynCalReference;

        public void Copy(RtFrame currentFrame, int block, int chunk)
        {
            // Slot is dynamicMatrixIndex - (chunks - 1) + chunk, e.g. index 7 with 4 chunks puts
            // chunk 0 in slot 4 and chunk 3 in slot 7.
            var m = dynamicFrames[dynamicMatrixIndex - _chunksOffset + chunk].GetMatrix(block);
            m.CopyFrom(currentFrame.GetMatrix(block));
            var a = averageFrame.GetMatrix(block).Matrix;
            // averageFrame only holds a sum here; CalcAverageAndStd divides it later, so it must
            // be cleared between buffers.
            a.Add(m.Matrix, a);
        }

        public bool CheckLine(bool clearMatrix=true)
        {
            // Returns false until the increment reaches the buffer length; only then does
            // dynamicMatrixIndex equal the frame count the statistics divide by.
            if (++dynamicMatrixIndex < dynamicFrames.Length) return false;
            CalcAverageAndStd();
            UpdateWhiteReferenceWithinThreshold();
            // Skipping the clear leaves averageFrame and stdFrame holding their values, so the
            // next buffer's sums are added on top of them.
            if (clearMatrix)
            {
                ClearMatrix();
            }
            
            dynamicMatrixIndex = 0;
            return true;
        }

        public string SaveReference()
        {
            // TimeStamp is set to the current time before WriteReference receives it, so the
            // written reference carries this save time.
            var name = _referenceHandler.WriteReference(_camera, dynCalReference, dynCalReference.TimeStamp = DateTime.Now);
            Logger.Info($"Saved dynamic calibration: {name}");
            return name;
        }

        public void Stop()
        {
            var wr =  _referenceHandler.GetWhiteReference();
            var frames = wr.Frames;
            // Only columns whose inverse reference was updated at least once are copied, so
            // untouched columns keep their existing white reference values.
            for (var x = 0; x < _updateCounter.Columns.Value; x++)
            {
                if (_updateCounter[x] <= 0f) continue;
                for (var i = 0; i < frames.Count; i++)
                {
                    var f = frames[i];
                    // If the white reference has more frames than the buffer, the last buffered
                    // frame is reused for the rest.
                    var df = dynamicFrames[Math.Min(i, dynamicFrames.Length-1)];
                    for (var y = 0; y < f.Rows.Value; y++)
                    {
                        f[y, x] = df[y, x];
                    }
                }
            }

            // The modified reference is registered with the current time and camera id before
            // being written.
            _referenceHandler.SetWhiteReference(wr, DateTimeOffset.Now, _camera.CameraId);
            var name = _referenceHandler.WriteReference(_camera, wr, wr.TimeStamp);
            Logger.Info($"Saved white reference from dynamic calibration: {name}");
        }

        private void CalcAverageAndStd()
        {
            for (int b = 0; b < averageFrame.Blocks; b++)
            {
                var average = averageFrame.GetMatrix(b).Matrix;
                // Turns the sum from Copy into the mean over dynamicMatrixIndex frames.
                average.Divide(dynamicMatrixIndex, average);
                var diff = diffFrame.GetMatrix(b).Matrix;
                var std = stdFrame.GetMatrix(b).Matrix;
                for (int i = 0; i < dynamicMatrixIndex; i++)
                {
                    var spectre = dynamicFrames[i].GetMatrix(b).Matrix;
                    // Difference is mean minus sample; squaring removes the sign, and the squares
                    // accumulate in stdFrame.
                    average.Subtract(spectre, diff);
                    diff.PointwisePower(2f, diff);//diff^2
                    std.Add(diff, std); //calc sum(diff^2)
                }
                // Sample standard deviation with n - 1, e.g. values 2 and 4: mean 3, squared
                // differences 1 + 1 = 2, divided by 1, square root about 1.414.
                std.Divide(dynamicMatrixIndex-1, std);
                std.PointwiseSqrt(std);
            }
        }

        public RefFrame RefFrame => _reflectanceRtModule.RefFrame;

        private void UpdateWhiteReferenceWithinThreshold()
        {
            var refFrame = RefFrame;
            var refs = dynCalReference.Frames;
            for (int b = 0; b < stdFrame.Blocks; b++)
            {
                var blockOffset = averageFrame.BlockOffset[b];
                var average = averageFrame.GetMatrix(b).Matrix;
                var std = stdFrame.GetMatrix(b).Matrix;
                var storedAvg = storedAverageFrame.GetMatrix(b).Matrix;
                var minRef = refFrame.MinRefFrame.GetMatrix(b).Matrix;
                var invAbsRef = refFrame.OneDivAbsRefFrame.GetMatrix(b).Matrix;
                var blockIndexMatrix = blockIndexFrame.GetMatrix(b).Matrix;
                var updateCounterMatrix = _updateCounter.GetMatrix(b).Matrix;
                for (var p = 0; p < std.ColumnCount; p++)
                {
                    // Columns with a relative deviation at or above the threshold in any band are
                    // left untouched for this buffer.
                    if (!PixelWidthTreshold(average, std, p, _threshold)) continue;
                    //replace white reference with recent dynamic frames
                    //calculate index offset
                    var refOffset = (int) blockIndexMatrix[0, p];
                    // BlockOffset turns the block-local column into a column of the full frame,
                    // which both CopyToFrame sides use.
                    var xRef = blockOffset + p;
                    var yRef = refOffset * dynamicMatrixIndex;
                    for (int r = 0; r < dynamicMatrixIndex; r++)
                    {
                        CopyToFrame(dynamicFrames[r], refs[yRef + r], xRef);
                    }

                    //save average into storedAverage and increment index
                    for (int x = 0; x < average.RowCount; x++)
                    {
                        // Accepted means are summed per column until _nbBlockSaved of them exist.
                        storedAvg[x, p] += average[x, p];
                    }
                    var idx = blockIndexMatrix[0, p] += 1f;
                    // Example with 3 saved blocks: summed means 300 give 100; with a minimum
                    // reference of 20 the inverse becomes 1/80 = 0.0125.
                    if (idx == _nbBlockSaved)
                    {
                        for (int x = 0; x < storedAvg.RowCount; x++)
                        {
                            var avg = storedAvg[x, p] / _nbBlockSaved;
                            var minvalue = minRef[x, p];
                            var value = avg - minvalue;
                            // A mean at or below the minimum reference is marked with -1 instead
                            // of a division.
                            if (value > 0.0f)
                                invAbsRef[x, p] = 1f / value;
                            else
                                invAbsRef[x, p] = -1f;
                            // Zeroing the sum and the set index restarts collection for this
                            // column.
                            storedAvg[x, p] = 0.0f;
                        }

                        blockIndexMatrix[0, p] = 0.0f;
                        // The inverse reference matrix belongs to the reflectance module's
                        // RefFrame, so this change takes effect there in place.
                        updateCounterMatrix[0, p] += 1f;
                    }
                }
            }
        }

        private static bool PixelWidthTreshold(Matrix<float> avgMatrix, Matrix<float> stdMatrix, int p, float threshold)
        {
            // Passes only if every band's std/mean is below threshold, e.g. std 3 over mean 100 is
            // 0.03, under a threshold of 0.05.
            for (int j = 0; j < stdMatrix.RowCount; j++)
            {
                if (stdMatrix[j, p] / avgMatrix[j, p] >= threshold)
                {
                    return false;
                }
            }

            return true;
        }

        public RtFrame UpdateCounter => _updateCounter;

        private static void CopyToFrame(RtFrame source, RawFrame dest, int p)
        {
            // Copies one column, every band row, from source to dest at the same column index p.
            for (int i = 0; i < source.Rows.Value; i++)
            {
                dest[i, p] = source[i, p];
            }
        }

        public void ClearMatrix()
        {
            // Resets the running sums and squared-difference sums for every block before the next
            // buffer.
            for (int b = 0; b < averageFrame.Blocks; b++)
            {
                averageFrame.GetMatrix(b).Matrix.Clear();
                stdFrame.GetMatrix(b).Matrix.Clear();
            }
        }

        public RtFrame StdFrame => stdFrame;
    }
}
