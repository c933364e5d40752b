/*
 * Fits each pixel by constrained least squares against a design matrix built once in the
 * constructor. The constructor crops the wavelengths to the configured regions and fills the
 * design with resampled end members and polynomial scatter columns. It also precomputes the
 * projection and the correction that enforce the sum-to-one rule. ApplyLocal pretreats the block
 * in place, gathers each pixel's cropped spectrum, applies that solution and writes the terms and
 * R2 in the row order CreateBandNamesFromVariableNames lists.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using MathNet.Numerics.LinearAlgebra;
using se.jallavia.breeze.common.realtime.unmixing;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Constrained spectral unmixing: each pixel spectrum is fitted as a sum of the end members
    /// ("endMember1".."endMemberN") plus scatter terms (baseline, slope, parabola as
    /// "scattercorrection" asks), with the end member fractions summing to one. The result rows are
    /// the fractions, the scatter terms and R2, in the order the unmixer expressions read them.
    /// </summary>
    public class RtConstrainedUnmixingModuleHolder : RtModelModuleHolder
    {
        private static readonly string[] ScatterNames = ["Baseline", "Slope", "Parabola"];

        private readonly RtModelFramePool _framePool;

        /// <summary>
        /// Inclusive band-index ranges of the regions; ApplyLocal reads pixel values from them in
        /// the same order as the cropped wavelengths x.
        /// </summary>
        private readonly List<Sample.BandRegion> _regions;

        // Solution of the constrained least squares: x = P y - G (c·P y - 1) with c 1 for end
        // members and 0 for scatter terms.
        private readonly float[,] _projection;

        /// <summary>
        /// G c / (cᵀ G c) per term, with G = (AᵀA)⁻¹; it is scaled by the end-member total minus
        /// one and subtracted from the unconstrained fit.
        /// </summary>
        private readonly float[] _correction;

        /// <summary>
        /// A: one row per cropped wavelength, end-member columns first, then scatter columns; it is
        /// reused per pixel to rebuild the fitted spectrum for R2.
        /// </summary>
        private readonly float[,] _design;

        /// <summary>
        /// Number of leading design columns whose fitted values are forced to sum to one.
        /// </summary>
        private readonly int _endMembers;

        public RtConstrainedUnmixingModuleHolder(Analyse analyse, RtModelParameters modelParameters,
            BandCount bandCount, LineWidth frameColumns, BandNames bandNames, int blocks,
            SegmentationList segmentations)
            : base(analyse, modelParameters, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameters.Model;
            RtModelParameters.RtModuleSetup setup = model.GetModule("Base");
            _endMembers = setup.GetScalarInt("endMembers", 0);
            int scatter = ScatterCorrection(setup);

            float[] wavelengths = bandNames.ToFloatArray();
            _regions = Sample.WavelengthStartEnd(Sample.ParseRegions(setup, ""), wavelengths);
            // x holds the wavelengths inside the regions; its length is the band count of every
            // gathered spectrum.
            float[] x = Sample.WavelengthCrop(_regions, wavelengths);

            int terms = _endMembers + scatter;
            _design = new float[x.Length, terms];
            GaussianResampler resampler = new GaussianResampler();
            for (int i = 1; i <= _endMembers; i++)
            {
                Reference reference = new Reference(model.GetModule("endMember" + i));
                reference.Interpolate(x, resampler);
                for (int b = 0; b < x.Length; b++)
                    _design[b, i - 1] = reference.Data[b];
            }

            // Scatter terms over the wavelength scaled to [0, 1]: 1, t and t².
            float span = x[^1] - x[0] == 0 ? 1 : x[^1] - x[0];
            // E.g. x from 1000 to 1100 puts 1050 at t = 0.5, giving scatter columns 1, 0.5 and
            // 0.25. A single wavelength gives span 1 and t = 0.
            for (int b = 0; b < x.Length; b++)
            {
                float t = (x[b] - x[0]) / span;
                for (int s = 0; s < scatter; s++)
                    _design[b, _endMembers + s] = s == 0 ? 1 : s == 1 ? t : t * t;
            }

            Matrix<double> a = Matrix<double>.Build.Dense(x.Length, terms, (r, c) => _design[r, c]);
            // AᵀA must be invertible, which needs at least as many bands as terms and independent
            // columns.
            Matrix<double> g = (a.TransposeThisAndMultiply(a)).Inverse();
            // TransposeAndMultiply gives G Aᵀ, the unconstrained least-squares operator P, terms x
            // bands.
            Matrix<double> p = g.TransposeAndMultiply(a);
            Vector<double> c = Vector<double>.Build.Dense(terms, i => i < _endMembers ? 1 : 0);
            Vector<double> gc = g * c;
            double cgc = c * gc;
            _projection = new float[terms, x.Length];
            _correction = new float[terms];
            for (int i = 0; i < terms; i++)
            {
                _correction[i] = (float)(gc[i] / cgc);
                for (int b = 0; b < x.Length; b++)
                    _projection[i, b] = (float)p[i, b];
            }

            // Result frames get one row per band name of the holder; ApplyLocal writes terms + 1
            // rows.
            _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames,
                RtModelFrame.ModelFrameType.Quantification, 300);
            int index = 0;
            foreach (PropertyFactor variable in analyse.PropertyFactors)
                RealtimeVariables.Add(new RtVariable(this, variable, index++));
        }

        /// <summary>
        /// Out-of-range values are clamped, e.g. 5 gives 3 and -1 gives 0.
        /// </summary>
        private static int ScatterCorrection(RtModelParameters.RtModuleSetup setup) =>
            System.Math.Clamp(setup.GetScalarInt("scattercorrection", 0), 0, ScatterNames.Length);

        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            RtModelParameters.RtModel model = modelParameter.Model;
            RtModelParameters.RtModuleSetup setup = model.GetModule("Base");
            List<string> names = new();
            // The order must match the rows ApplyLocal writes: end-member names, scatter names,
            // then R2. E.g. 2 end members with scattercorrection 1 give name1, name2, Baseline,
            // R2, so R2 is row 3 = terms.
            for (int i = 1; i <= setup.GetScalarInt("endMembers", 0); i++)
                names.Add(model.GetModule("endMember" + i).GetString("name"));
            for (int s = 0; s < ScatterCorrection(setup); s++)
                names.Add(ScatterNames[s]);
            names.Add("R2");
            return names;
        }

        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            var xMatrix = preProcessingFrame.GetMatrix(block);
            for (int i = 0; i < PreProcessingModules.Count; i++)
                PreProcessingModules[i].Apply(xMatrix, block);

            float[] xs = xMatrix.Data;
            int rows = xMatrix.Rows;
            var results = resultFrame.GetMatrix(block);
            int terms = _correction.Length;
            int bands = _design.GetLength(0);
            // Per-call buffers; the fields are only read here.
            float[] y = new float[bands];
            float[] fit = new float[terms];

            for (int col = 0; col < xMatrix.Columns; col++)
            {
                // Column-major storage: the pixel's spectrum starts at rows * col.
                int j = 0;
                // Gathers the region bands in region order, so y[j] pairs with x[j] and design row
                // j.
                foreach (Sample.BandRegion region in _regions)
                    for (int band = region.Start; band <= region.Stop; band++)
                        y[j++] = xs[rows * col + band];

                // Starting at -1 leaves sum equal to the end-member total minus one, the
                // constraint residual c·Py - 1.
                float sum = -1;
                for (int i = 0; i < terms; i++)
                {
                    float v = 0;
                    for (int b = 0; b < bands; b++)
                        v += _projection[i, b] * y[b];
                    fit[i] = v;
                    if (i < _endMembers)
                        sum += v;
                }
                // Afterwards the fractions sum to exactly one: c·fit = c·Py - (cᵀGc / cᵀGc)(c·Py -
                // 1) = 1.
                for (int i = 0; i < terms; i++)
                    fit[i] -= _correction[i] * sum;

                // R2 = 1 - residual sum of squares / total sum of squares around the mean.
                float mean = 0;
                for (int b = 0; b < bands; b++)
                    mean += y[b];
                mean /= bands;
                double ssRes = 0, ssTot = 0;
                for (int b = 0; b < bands; b++)
                {
                    float model = 0;
                    for (int i = 0; i < terms; i++)
                        model += _design[b, i] * fit[i];
                    ssRes += (y[b] - model) * (y[b] - model);
                    ssTot += (y[b] - mean) * (y[b] - mean);
                }

                for (int i = 0; i < terms; i++)
                    results[i, col] = fit[i];
                // A flat spectrum, with every y equal, has ssTot 0 and gets R2 0.
                results[terms, col] = ssTot == 0 ? 0 : (float)(1 - ssRes / ssTot);
            }

            blockInfo.ResetSaturated(results);
        }

        public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            // Each frame stack gets one model frame from the pool; the chunk does not pick the
            // frame.
            frameStack.AddModelFrame(_framePool.Frame(chunk));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _framePool.CleanUp();
        }
    }
}
