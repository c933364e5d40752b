/*
 * Classifies each pixel spectrum by its spectral angle to a library of reference spectra. The
 * constructor reads band regions, an angle threshold and the reference count from the "Base"
 * setup. It interpolates each "endMemberN" reference onto the cropped band axis and runs the given
 * pretreatments over it, so references and pixels are treated alike. ApplyLocal runs those same
 * pretreatments on the block, then computes each column's angle to every reference over the
 * selected bands. Row 0 of the result gets the 1-based index of the closest reference within the
 * threshold, row 1 its angle, and rows from 2 on the angle to each reference.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Api.RealTime.Holder;
using se.jallavia.breeze.common.realtime.unmixing;
using static Jallavia.Breeze.Api.RealTime.Unmixing.Sample;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtSamModuleHolder : RtClassificationModelModuleHolder
    {
        private readonly float _threshold;

        private readonly List<BandRegion> _regions;

        private readonly List<float[]> _referenceList = new();

        public RtSamModuleHolder(Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameter,
            BandCount bandCount, LineWidth frameColumns, BandNames rowsBandNames, int blocks,
            SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, rowsBandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameter.Model;
            RtModelParameters.RtModuleSetup setup = model.GetModule("Base");

            float[] nirBands = rowsBandNames.ToFloatArray();
            List<WavelengthRegion> regionList = Sample.ParseRegions(setup, "");
            // A threshold of 0, which is also the default when the key is missing, means no limit:
            // float.MaxValue lets any angle count as a match.
            _threshold = setup.GetScalarFloat("threshold", 0);
            if (_threshold == 0)
                _threshold = float.MaxValue;

            // _regions hold band index ranges with an inclusive Stop and are used to index each
            // pixel column. x holds the band values inside those ranges in the same order, and
            // each kept reference is laid out to match x.
            _regions = Sample.WavelengthStartEnd(regionList, nirBands);
            float[] x = Sample.WavelengthCrop(_regions, nirBands);

            int libraryEntities = setup.GetScalarInt("endMembers", 0);
            
            GaussianResampler resampler = new GaussianResampler();
            for (int i = 1; i <= libraryEntities; i++)
            {
                Reference reference = new Reference(model.GetModule("endMember" + i));
                // References whose range does not cover x are skipped without leaving a gap. List
                // position k, and the class k + 1 written later, therefore count only kept
                // references: with endMember2 skipped, endMember3 becomes class 2.
                if (!reference.Inside(x))
                    continue;
                reference.InterpolateInside(x, resampler);
                FloatMatrix floatMatrix = new FloatMatrix(
                    ((MathNet.Numerics.LinearAlgebra.Storage.DenseVectorStorage<float>)reference.Data.Storage).Data);
                // Pretreatments are applied to the reference as a one-column matrix with block 0.
                foreach (IRtModule m in pretreatments)
                    m.Apply(floatMatrix, 0);
                _referenceList.Add(floatMatrix.Data);
            }

            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
            int index = 0;
            foreach (PropertyFactor variable in analyse.PropertyFactors)
                RealtimeVariables.Add(new RtVariable(this, variable, index++));

            PreProcessingModules.AddRange(pretreatments);
        }

        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            List<string> names = new();
            foreach (RtModelParameters.RtModel m in modelParameter.Models)
                names.Add(m.Name);

            return names;
        }

        
        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            FloatMatrix xMatrix = preProcessingFrame.GetMatrix(block);

            for (int i = 0; i < PreProcessingModules.Count; i++)
                PreProcessingModules[i].Apply(xMatrix, block);
                
            MathNet.Numerics.LinearAlgebra.Matrix<float> xs = xMatrix.Matrix;
            // Storage is column-major, so pixel column i starts at rows * i and its bands follow
            // contiguously.
            float[] xsData = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)xs.Storage).Data;
            int cols = xs.ColumnCount;
            int rows = xs.RowCount;
                
            MathNet.Numerics.LinearAlgebra.Matrix<float>
                results = resultFrame.GetMatrix(block).Matrix;

            for (int i = 0; i < cols; i++)
            {
                int minIndex = -1;
                float minAngle = int.MaxValue;
                int add = rows * i;

                for (int k = 0; k < _referenceList.Count; k++)
                {
                    float[] library = _referenceList[k];
                    double xl = 0;
                    double ll = 0;
                    double xx = 0;

                    // j walks the reference array across all regions. It also advances for band
                    // indexes at or beyond rows, which keeps reference values aligned with their
                    // bands.
                    int j = 0;
                    for (int r = 0; r < _regions.Count; r++)
                    {
                        BandRegion region = _regions[r];

                        int wavelength = region.Start;
                        while (wavelength <= region.Stop)
                        {
                            if (wavelength < rows)
                            {
                                float l = library[j];
                                float x = xsData[add + wavelength];
                                // xl collects the dot product l·x, ll the squared norm of l, and
                                // xx the squared norm of x.
                                xl += l * x;
                                ll += l * l;
                                xx += x * x;
                            }
                            wavelength++;
                            j++;
                        }
                    }

                    // The angle is in radians and comes from the cosine between the two spectra.
                    // If either spectrum is all zero over the regions, 0 / 0 gives NaN, which
                    // fails every comparison below and is only written to that reference's row.
                    float angle = (float) Math.Acos(xl / Math.Sqrt(ll * xx));
                    // minAngle tracks the smallest angle overall, and minIndex is set only when
                    // that smallest angle is within the threshold. With threshold 0.2 and angles
                    // 0.3 then 0.15, the pixel gets class 2 with angle 0.15; with 0.3 and 0.25 it
                    // gets class 0 and angle -1.
                    if (angle < minAngle)
                    {
                        if (angle <= _threshold)
                        {
                            minIndex = k;
                        }

                        minAngle = angle;
                    }

                    // Per-reference angles go only to rows that exist, so references beyond
                    // RowCount - 2 are not written.
                    int row = 2 + k;
                    if (row < results.RowCount)
                        results[row, i] = angle;
                }

                if (minIndex < 0)
                {
                    results[0, i] = 0;
                    if (results.RowCount > 1)
                        results[1, i] = -1;
                }
                else
                {
                    results[0, i] = minIndex + 1;
                    if (results.RowCount > 1)
                        results[1, i] = minAngle;
                }
            }
        }
    }
}
