/*
 * Prepares blocks of raw frame data by subtracting a minimum reference, and offers data checks to
 * derived modules. SetLatestReferences builds a RefFrame from one camera's white and dark
 * references, caches it by object identity and records the measurement frame count. SetFrameNumber
 * turns the current frame's position into two blend weights. Apply uses those weights to subtract
 * a mix of the minimum references taken before and after the measurement, or subtracts only the
 * first one when no later reference or frame count exists. CheckData replaces non-finite values
 * and caps large ones.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Faults;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    public class AbstractRadRefRtModule : IRtModule
    {
        /// <summary>
        /// Upper cap that CheckData applies when checkMaxValue is set; for example, a value of 12.5
        /// becomes 10.
        /// </summary>
        public const int MaximumReflectance = 10;

        protected RefFrame? _refFrame;
        /// <summary>
        /// Set only by the first constructor and cleared by CleanUp; while it is null, Apply skips
        /// the per-block reset.
        /// </summary>
        protected ValueCorrectionPixels? _valueCorrectionPixels;
        private readonly IntegrationTimes? _integrationTimes;
        private readonly RtWorkflow.ReferenceConvertTo _convertTo;
        private readonly bool _useDarkRefAfter;
        private readonly bool _checkData;

        private WhiteReference? _latestWhiteReference;
        private DarkReference? _latestDarkReference;

        private double _percent = 0;
        private double _percentAfter = 0;
        private int _frameCount = 0;

        // SIMD 准备
        private Vector512<float> _percentVector512;
        private Vector512<float> _percentAfterVector512;
        private Vector256<float> _percentVector256;
        private Vector256<float> _percentAfterVector256;


        public AbstractRadRefRtModule(ValueCorrectionPixels valueCorrectionPixels, IntegrationTimes integrationTime,
            RtWorkflow.ReferenceConvertTo convertTo, bool useDarkRefAfter)
        {
            _valueCorrectionPixels = valueCorrectionPixels;
            _integrationTimes = integrationTime;
            _convertTo = convertTo;
            _useDarkRefAfter = useDarkRefAfter;
            // Non-finite cleanup in CheckData is switched on only when pixel value correction is
            // enabled or the output is converted to absorbance; otherwise CheckData can at most
            // cap values.
            _checkData = valueCorrectionPixels.ApplyValueCorrection ||
                         _convertTo.Equals(RtWorkflow.ReferenceConvertTo.Absorbance);
        }

        /// <summary>
        /// Leaves the integration times, the conversion target and the value-correction pixels
        /// unset, so _checkData stays false and SetLatestReferences falls back to null integration
        /// times unless some are passed in.
        /// </summary>
        public AbstractRadRefRtModule(RefFrame refFrame)
        {
            _refFrame = refFrame;
        }

        public RefFrame? RefFrame => _refFrame;
        public StrayLightManager? StrayLightFrame { get; set; }

        public void SetFrameNumber(long frameNumber)
        {
            // A frame count of 0 leaves the weights untouched, and Apply also skips blending in
            // that case.
            if (_frameCount > 0)
            {
                // The weight of the earlier reference falls linearly from 1 at frame 0 to 0 at the
                // last frame. With 5 frames, frame 1 gives (5-1-1)/4 = 0.75 and _percentAfter
                // 0.25. A single frame gives 1, which avoids dividing by zero.
                _percent = _frameCount > 1 ? (double)(_frameCount - 1 - frameNumber) / (_frameCount - 1) : 1.0;
                _percentAfter = 1.0 - _percent;

                // Only the vector pair that matches Apply's branch order (AVX-512 first, then
                // AVX2) is filled, so Apply reads the pair refreshed here; the weights hold for
                // every later Apply until the next call.
                if (Avx512F.IsSupported)
                {
                    _percentVector512 = Vector512.Create((float)_percent);
                    _percentAfterVector512 = Vector512.Create((float)_percentAfter);
                }
                else if (Avx2.IsSupported)
                {
                    _percentVector256 = Vector256.Create((float)_percent);
                    _percentAfterVector256 = Vector256.Create((float)_percentAfter);
                }
            }
        }

        public virtual unsafe void Apply(FloatMatrix xMatrix, int block)
        {
            // Throws until SetLatestReferences, SetRefFrame or InitForTest has supplied a
            // reference frame, and again after CleanUp.
            if (_refFrame is null)
            {
                throw new MissingReferencesException("Please set dark and white references");
            }

            _valueCorrectionPixels?.Block(block)?.Reset();
            // Stray light is corrected in place before any reference is subtracted.
            StrayLightFrame?.Apply(xMatrix, block);

            if (_refFrame.MinRefFrame is not null)
            {
                var minMatrix = _refFrame.MinRefFrame.GetMatrix(block);

                // Blending needs both a later reference and a known frame count; otherwise the
                // first minimum reference is subtracted unchanged.
                if (_refFrame.MinAfterRefFrame is not null && _frameCount > 0)
                {
                    int length = xMatrix.Data.Length;
                    float[] minData = _refFrame.MinRefFrame.GetMatrix(block).Data;
                    float[] afterData = _refFrame.MinAfterRefFrame.GetMatrix(block).Data;

                    // Pins the three arrays for pointer access. Each array must be non-empty, and
                    // the min and after arrays must be at least as long as xMatrix.Data, because
                    // only its length bounds the loops.
                    fixed (float* xDataPtr = &xMatrix.Data[0], minDataPtr = &minData[0], afterDataPtr = &afterData[0])
                    {
                        int i = 0;

                        // AVX512 SIMD 加速部分（优先）
                        if (Avx512F.IsSupported)
                        {
                            int vectorSize512 = Vector512<float>.Count;
                            // Handles 16 floats per step, and i carries over so the scalar loop
                            // finishes the remainder; for example, 100 values give 96 vectorised
                            // and 4 scalar.
                            for (; i <= length - vectorSize512; i += vectorSize512)
                            {
                                var xVec = Avx512F.LoadVector512(xDataPtr + i);
                                var minVec = Avx512F.LoadVector512(minDataPtr + i);
                                var afterVec = Avx512F.LoadVector512(afterDataPtr + i);

                                var result = Avx512F.Subtract(xVec, Avx512F.Multiply(minVec, _percentVector512));
                                result = Avx512F.Subtract(result, Avx512F.Multiply(afterVec, _percentAfterVector512));

                                Avx512F.Store(xDataPtr + i, result);
                            }
                        }
                        else if (Avx2.IsSupported)
                        {
                            int vectorSize256 = Vector256<float>.Count;
                            // Handles 8 floats per step; 100 values again give 96 vectorised and 4
                            // scalar.
                            for (; i <= length - vectorSize256; i += vectorSize256)
                            {
                                var xVec = Avx.LoadVector256(xDataPtr + i);
                                var minVec = Avx.LoadVector256(minDataPtr + i);
                                var afterVec = Avx.LoadVector256(afterDataPtr + i);

                                var result = Avx.Subtract(xVec, Avx.Multiply(minVec, _percentVector256));
                                result = Avx.Subtract(result, Avx.Multiply(afterVec, _percentAfterVector256));

                                Avx.Store(xDataPtr + i, result);
                            }
                        }

                        // 剩余部分标量计算（指针运算）
                        if (i < length)
                        {
                            float* px = xDataPtr + i, pm = minDataPtr + i, pa = afterDataPtr + i;
                            while (i < length)
                            {
                                *px -= (float)((*pm * _percent) + (*pa * _percentAfter));
                                i++;
                                px++;
                                pm++;
                                pa++;
                            }
                        }
                    }
                }
                else
                {
                    // Subtracts the minimum reference in place, writing the result back into
                    // xMatrix's own matrix.
                    Matrix<float> xMathNet = xMatrix.Matrix;
                    xMathNet.Subtract(minMatrix.Matrix, xMathNet);
                }
            }
        }


        /// <summary>
        /// Values that are not numbers become 0 when pixels are repaired or converted to absorbance,
        /// so both see them as missing; with checkMaxValue, values above MaximumReflectance are
        /// capped there.
        /// </summary>
        protected void CheckData(FloatMatrix xMatrix, int block, bool checkMaxValue)
        {
            if (!_checkData && !checkMaxValue)
            {
                return;
            }

            var data = xMatrix.Data;
            for (int i = 0; i < data.Length; i++)
            {
                float value = data[i];
                // Non-finite values are tested first. With _checkData set, NaN and infinity become
                // 0 rather than being capped. With only checkMaxValue, +Infinity is capped to 10,
                // while NaN passes through because its comparison is false.
                if (_checkData && !float.IsFinite(value))
                {
                    data[i] = 0;
                }
                else if (checkMaxValue && value > MaximumReflectance)
                {
                    data[i] = MaximumReflectance;
                }
            }
        }

        public RefFrame? SetLatestReferences(RtReference references, int blocks, int[] incIdxArray, int cameraId = 0,
            IntegrationTimes? integrationTimes = null)
        {
            var whiteReference = references.WhiteReference[cameraId];
            var darkReference = references.DarkReference[cameraId];

            // The cache matches on object identity of this camera's references, not on content.
            // The same instances return the existing frame and keep the current frame count.
            if (ReferenceEquals(_latestWhiteReference, whiteReference) &&
                ReferenceEquals(_latestDarkReference, darkReference))
            {
                return _refFrame;
            }

            // Integration times passed here override those given to the constructor.
            _refFrame = RefFrame.CreateRefFrameFromReferences(references, blocks, incIdxArray, _useDarkRefAfter,
                _convertTo, cameraId, StrayLightFrame, integrationTimes ?? _integrationTimes!);
            _latestWhiteReference = whiteReference;
            _latestDarkReference = darkReference;
            // When no measurement frame count is given the count becomes 0, which turns off
            // before/after blending in Apply.
            _frameCount = references.MeasurementFrameCount != null ? references.MeasurementFrameCount.Value : 0;

            return _refFrame;
        }

        /// <summary>
        /// Clearing the cached references forces the next SetLatestReferences to rebuild the frame;
        /// the value-correction pixels are not restored afterwards.
        /// </summary>
        public void CleanUp()
        {
            _refFrame = null;
            _latestWhiteReference = null;
            _latestDarkReference = null;
            _valueCorrectionPixels = null;
        }

        public void InitForTest(FloatMatrix minRefMatrix, FloatMatrix maxRefMatrix, int blocks)
        {
            _refFrame = RefFrame.CreateRefFrame(minRefMatrix, maxRefMatrix, null, blocks, 0);
        }

        public void SetRefFrame(RefFrame refFrame)
        {
            _refFrame = refFrame;
        }

        /// <summary>
        /// Sets the count that SetFrameNumber and Apply use without recomputing the current
        /// weights, so SetFrameNumber must follow for the weights to match.
        /// </summary>
        public void SetFrameCount(int frameCount)
        {
            _frameCount = frameCount;
        }
    }
}
