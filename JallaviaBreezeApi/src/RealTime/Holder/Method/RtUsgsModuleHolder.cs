/*
 * Classifies each pixel by matching its pretreated spectrum against reference spectra read from
 * the model's setup. The constructor builds a `UsgsManager`, which resamples every reference onto
 * the pixel band positions and turns feature limits in nm into band indices. It then registers a
 * category variable and one variable per property factor. `ApplyLocal` runs the pretreatments in
 * place on the copied block, then hands the block, the references and the threshold to
 * `CostClass.CalculateRSquare`, which writes the result matrix.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using Jallavia.Breeze.Api.RealTime.Usgs;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using se.jallavia.breeze.common.realtime.unmixing;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// USGS feature matching. Each pixel gets the 1-based index of the reference with the best
    /// weighted fit above the threshold, or 0 (see CostClass for the result rows).
    /// </summary>
    public class RtUsgsModuleHolder : RtClassificationModelModuleHolder
    {
        /// <summary>
        /// Built once in the constructor and shared by every block and thread in `ApplyLocal`.
        /// </summary>
        private readonly UsgsManager _manager;

        public RtUsgsModuleHolder(Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameter,
            BandCount bandCount, LineWidth frameColumns, BandNames rowsBandNames, int threads, int blocks,
            SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, rowsBandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameter.Model;
            RtModelParameters.RtModuleSetup setup = model.GetModule("Base");
            // The band names are passed as numbers, so each reference can be resampled onto the
            // pixel bands.
            _manager = new UsgsManager(model, setup, rowsBandNames.ToFloatArray(), blocks);

            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
            // Variables are numbered 0, 1, ... in the order of `analyse.PropertyFactors`, after
            // the category variable.
            int index = 0;
            foreach (PropertyFactor variable in analyse.PropertyFactors)
                RealtimeVariables.Add(new RtVariable(this, variable, index++));

            // A null list leaves the holder without pretreatments.
            if (pretreatments != null)
                PreProcessingModules.AddRange(pretreatments);
        }

        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            List<string> names = new();
            // One result row per model, named in the order of `modelParameter.Models`.
            foreach (RtModelParameters.RtModel m in modelParameter.Models)
                names.Add(m.Name);

            return names;
        }

        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            FloatMatrix xMatrix = preProcessingFrame.GetMatrix(block);
            // Pretreatments change the copied block in place, in list order, before it is fitted.
            for (int i = 0; i < PreProcessingModules.Count; i++)
                PreProcessingModules[i].Apply(xMatrix, block);

            // The thread index is passed along, presumably for per-thread working space; the
            // threshold comes from the Base module.
            CostClass.CalculateRSquare(_manager.References, xMatrix.Matrix, resultFrame.GetMatrix(block).Matrix,
                block, _manager, _manager.Threshold, blockInfo.Thread);
        }

        /// <summary>
        /// Reads the references "endMember1".."endMemberN" (numbered from 1) onto the pixel bands.
        /// Each holds "features" features, "feature{j}" = [left nm, right nm, weight], and
        /// "notFeatures" not-features read from the "notFeature{j}" prefixed spectrum with
        /// "notFeature{j}shoulders" = [left min, left max, right min, right max] nm.
        /// </summary>
        public class UsgsManager
        {
            public readonly List<UsgsReference> References = new();

            public readonly float Threshold;

            public UsgsManager(RtModelParameters.RtModel model, RtModelParameters.RtModuleSetup setup,
                float[] bands, int blocks)
            {
                // Defaults to 0 when the Base module has no "threshold".
                Threshold = setup.GetScalarFloat("threshold", 0);
                // One resampler serves every reference and not-feature.
                GaussianResampler resampler = new GaussianResampler();
                // With no "endMembers" entry the count is 0, and `References` stays empty.
                int endMembers = setup.GetScalarInt("endMembers", 0);
                for (int i = 1; i <= endMembers; i++)
                {
                    RtModelParameters.RtModuleSetup endMember = model.GetModule("endMember" + i);
                    Reference reference = new Reference(endMember);
                    // Resampling onto the pixel bands happens first, because `ClosestIndex` below
                    // maps nm positions onto this resampled grid.
                    reference.Interpolate(bands, resampler);

                    List<UsgsFeature> features = new();
                    int featureCount = endMember.GetScalarInt("features", 0);
                    for (int j = 1; j <= featureCount; j++)
                    {
                        // Expects at least three values: the two nm edges become band indices, and
                        // the third is the weight passed on unchanged.
                        float[] f = endMember.GetVectorFloat("feature" + j);
                        features.Add(new UsgsFeature(reference, reference.ClosestIndex(f[0]),
                            reference.ClosestIndex(f[1]), f[2], j, blocks, endMember));
                    }

                    List<UsgsReference.UsgsNotFeature> notFeatures = new();
                    int notFeatureCount = endMember.GetScalarInt("notFeatures", 0);
                    for (int j = 1; j <= notFeatureCount; j++)
                    {
                        string prefix = "notFeature" + j;
                        Reference notReference = new Reference(endMember, prefix);
                        notReference.Interpolate(bands, resampler);
                        // Four nm positions, each turned into a band index on the not-feature's
                        // own resampled spectrum.
                        float[] s = endMember.GetVectorFloat(prefix + "shoulders");
                        var notFeature = new UsgsReference.UsgsNotFeature(notReference,
                            notReference.ClosestIndex(s[0]), notReference.ClosestIndex(s[1]),
                            notReference.ClosestIndex(s[2]), notReference.ClosestIndex(s[3]), blocks)
                        {
                            FitConstraint = endMember.GetScalarFloat(prefix + "fit", -10),
                            AbsoluteDepthConstraint = endMember.GetScalarFloat(prefix + "depth", -10),
                            // Index of the reference (from 0) and position of its feature (from 1)
                            // whose measured depth sets a relative limit; -1 means absolute.
                            RelativeDepthConstraintIndex = endMember.GetScalarInt(prefix + "relativeIndex", -1),
                            RelativeDepthConstraintPos = endMember.GetScalarInt(prefix + "relativePos", 1),
                            RelativeDepthConstraintFactor = endMember.GetScalarFloat(prefix + "relativeFactor", 1)
                        };
                        // Derived after the initializer, because it depends on
                        // `RelativeDepthConstraintIndex`; for example, the default -1 gives
                        // Absolute.
                        notFeature.DepthType = notFeature.RelativeDepthConstraintIndex < 0
                            ? UsgsReference.DepthType.Absolute
                            : UsgsReference.DepthType.Relative;
                        notFeatures.Add(notFeature);
                    }

                    // References are appended in end-member order, so "endMember3" sits at list
                    // index 2, and a pixel result of 3 refers to it.
                    References.Add(new UsgsReference(features, notFeatures,
                        new UsgsReference.FitDepthConstraints(endMember.GetScalarFloat("minFit", -10),
                            endMember.GetScalarFloat("minDepth", -10))));
                }
            }
        }
    }
}
