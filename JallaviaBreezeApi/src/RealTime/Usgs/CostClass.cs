/*
 * Scores every column (one spectrum) of a data matrix against a list of references and records the
 * best match in a result matrix. For each reference, each feature is continuum-removed, correlated
 * with the reference shape and depth-fitted, then checked against continuum, depth, fit and sign
 * constraints; any failure zeroes that reference's score. A reference that passes is then rejected
 * if any of its not-features fits well enough. The per-reference score, depth sum and
 * depth-weighted score go into rows after two header rows. Row 0 gets the 1-based best index, or 0
 * below the threshold, and row 1 gets the best score.
 */
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.RealTime.Usgs;

namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    using System;
    using MathNet.Numerics.LinearAlgebra;
    using System.Collections.Generic;

    public class CostClass
    {
        /// <summary>
        /// Rows 0 and 1 hold the best class and the best score, so the per-reference rows start at
        /// row 2.
        /// </summary>
        private const int OffsetCosts = 2;

        public static void CalculateRSquare(List<UsgsReference> referenceList, Matrix<float> data,
            Matrix<float> result, int block, 
            RtUsgsModuleHolder.UsgsManager usgsManager, float threshold, int thread)
        {
            // Each column is scored on its own and writes only its own column of result.
            for (var p = 0; p < data.ColumnCount; p++)
            {
                CalculateRSquare(referenceList, data, result, p, block, usgsManager, threshold, thread);
            }
        }

        /// <summary>
        /// Turns the depth measured on a feature of another reference into an absolute threshold
        /// for a not-feature. It returns (false, 0) when the reference index is negative or out of
        /// range, the 1-based feature position is out of range, the fit has zero r² or the depth
        /// sign disagrees. Otherwise it returns factor times depth, e.g. 0.5 × 0.2 = 0.1.
        /// </summary>
        private static (bool, float) CalculateRelativeDepthThreshold(Matrix<float> data, int p,
            List<UsgsReference> referenceList, UsgsReference.UsgsNotFeature notFeature,
            RtUsgsModuleHolder.UsgsManager usgsManager,
            int thread)
        {
            int relativegroup = notFeature.RelativeDepthConstraintIndex;
            if (relativegroup < 0)
            {
                return (false, 0);
            }

            int relativepos = notFeature.RelativeDepthConstraintPos - 1;

            if (relativegroup >= referenceList.Count)
            {
                return (false, 0);
            }

            var val = referenceList[relativegroup];

            if (relativepos >= val.Features.Count)
            {
                return (false, 0);
            }

            var feature = val.Features[relativepos];
            // A fresh vector sized to the reference data is used here instead of the per-block
            // scratch vector.
            var continuumremoved = CreateVector.Dense<float>(feature.Data.Count);
            ContinuumRemoval.RemoveContinuum(data, feature, continuumremoved, p, 0);

            DataFitter.CalculateMinimumDepthAfterQuadraticFitting(continuumremoved,
                feature.ContiuumWavelength, usgsManager);
            (float rSquare, var lindatafitted) = DataFitter.CalculateRSquare(feature.Data, continuumremoved);
            if (rSquare == 0)
            {
                return (false, 0);
            }

            float measuredDepth =
                DataFitter.CalculateMinimumDepthAfterQuadraticFitting(
                    DataFitter.ScaleDataUsingLinearRegression(feature.Data, lindatafitted),
                    feature.ContiuumWavelength, usgsManager);
            // In this check a reference depth of zero counts as positive, so it requires a
            // measured depth of at least zero.
            if (feature.Depth >= 0)
            {
                if (measuredDepth < 0)
                {
                    return (false, 0);
                }
            }
            else
            {
                if (measuredDepth >= 0)
                {
                    return (false, 0);
                }
            }

            return (true, notFeature.RelativeDepthConstraintFactor * measuredDepth);
        }

        private static void CalculateRSquare(
            List<UsgsReference> referenceList,
            Matrix<float> data,
            Matrix<float> result,
            int p,
            int block, RtUsgsModuleHolder.UsgsManager usgsManager, float threshold, int thread)
        {
            // Reference 0 always seeds the best values, so if every score is zero the index stays
            // 0 and only the threshold test decides row 0.
            float bestCost = 0;
            int bestReferenceIndex = 0;

            for (var referenceIndex = 0; referenceIndex < referenceList.Count; referenceIndex++)
            {
                bool fitOk = true;

                UsgsReference reference = referenceList[referenceIndex];
                var features = reference.Features;

                float correlationsum = 0;
                float weightsum = 0;
                float sumweightdepths = 0;

                // The first failing check breaks out with fitOk false. Only correlationsum is
                // zeroed afterwards; weightsum and sumweightdepths keep their partial totals and
                // are still written.
                foreach (UsgsFeature feature in features)
                {
                    Vector<float> dataFitted = feature.Data;
                    // The continuum constraints look at the raw column before any continuum
                    // removal.
                    fitOk = feature.ContinuumConstraints.ApplyContinuumConstraints(data, p, feature);
                    if (fitOk == false)
                    {
                        break;
                    }

                    // Each block has its own scratch vector, so different blocks do not write into
                    // the same buffer.
                    Vector<float> continuumremoved = feature.BlockData[block];
                    ContinuumRemoval.RemoveContinuum(data, feature, continuumremoved, p);
                    (float rSquare, var lindatafitted) = DataFitter.CalculateRSquare(dataFitted, continuumremoved);

                    // A zero r² is treated as a failed fit for the whole reference.
                    if (rSquare == 0)
                    {
                        fitOk = false;
                        break;
                    }

                    // The depth is taken from the reference data rescaled by the regression fit
                    // against the measured spectrum, then read off a quadratic fit.
                    var d = DataFitter.CalculateMinimumDepthAfterQuadraticFitting(
                        DataFitter.ScaleDataUsingLinearRegression(dataFitted, lindatafitted),
                        feature.ContiuumWavelength, usgsManager);
                    // The sign must match: a positive reference depth needs d ≥ 0, and a zero or
                    // negative one needs d < 0.
                    if (feature.Depth > 0)
                    {
                        if (d < 0)
                        {
                            fitOk = false;
                            break;
                        }
                    }
                    else
                    {
                        if (d >= 0)
                        {
                            fitOk = false;
                            break;
                        }
                    }

                    fitOk = feature.DepthConstraints.ApplyDepthConstraints(d);
                    if (fitOk == false)
                    {
                        break;
                    }

                    fitOk = feature.FitConstraints.ApplyFitConstraints(rSquare);
                    if (fitOk == false)
                    {
                        break;
                    }

                    // Two features of weight 1 with r² 0.9 and 0.8 and depths 0.1 and 0.2 give
                    // correlationsum 1.7, weightsum 0.3 and sumweightdepths 0.09 + 0.16 = 0.25.
                    correlationsum += rSquare * feature.Weight;
                    weightsum += Math.Abs(d) * feature.Weight;
                    sumweightdepths += Math.Abs(d) * rSquare * feature.Weight;
                }

                if (fitOk)
                {
                    var notFeatures = reference.NotFeatures;

                    // A not-feature rejects the reference only when both its fit and its depth
                    // pass; zero r² or a wrong depth sign just skips it.
                    foreach (var notfeature in notFeatures)
                    {
                        var dataFitted = notfeature.Data;
                        var continuumremoved = notfeature.BlockData[block];
                        ContinuumRemoval.RemoveContinuum(data, notfeature, continuumremoved, p);
                        (float rSquare, var lindatafitted) = DataFitter.CalculateRSquare(dataFitted, continuumremoved);

                        if (rSquare == 0)
                        {
                            continue;
                        }

                        var d = DataFitter.CalculateMinimumDepthAfterQuadraticFitting(
                            DataFitter.ScaleDataUsingLinearRegression(dataFitted, lindatafitted),
                            notfeature.ContiuumWavelength, usgsManager);
                        if (notfeature.Depth > 0)
                        {
                            if (d < 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (d >= 0)
                            {
                                continue;
                            }
                        }

                        // Absolute uses a fixed threshold and Relative derives one from another
                        // reference's feature. Any other type yields false, so that not-feature
                        // can never reject.
                        bool depthOk = notfeature.DepthType switch
                        {
                            UsgsReference.DepthType.Absolute =>
                                ApplyDepthConstraintsForNotFeature(d, notfeature.AbsoluteDepthConstraint),
                            UsgsReference.DepthType.Relative =>
                                CalculateRelativeDepthThreshold(data, p, referenceList, notfeature, usgsManager, thread)
                                    is var (valid, value) && valid &&
                                ApplyDepthConstraintsForNotFeature(d, value),
                            _ => false
                        };

                        bool fitOk2 = ApplyFitConstraintsForNotFeature(rSquare, notfeature.FitConstraint) && depthOk;
                        if (fitOk2)
                        {
                            fitOk = false;
                            break;
                        }
                    }
                }

                if (fitOk)
                {
                    // Once every feature and not-feature has passed, the weighted totals get a
                    // final check.
                    fitOk = reference.WeightedFitDepthConstraints.ApplyWeightedFitDepthConstraints(correlationsum,
                        weightsum);
                }

                if (!fitOk)
                {
                    correlationsum = 0;
                }

                // Later references replace the best only on a strictly greater score, so ties keep
                // the earliest index.
                if (referenceIndex == 0)
                {
                    bestCost = correlationsum;
                    bestReferenceIndex = referenceIndex;
                }

                if (correlationsum > bestCost)
                {
                    bestCost = correlationsum;
                    bestReferenceIndex = referenceIndex;
                }

                // With N references, rows 2..N+1 hold scores, the next N hold weightsum and the
                // next N hold sumweightdepths; e.g. N = 3 puts reference 1 in rows 3, 6 and 9.
                // Rows beyond RowCount are skipped.
                int offset = referenceIndex + OffsetCosts;
                if (offset < result.RowCount)
                {
                    result[offset, p] = correlationsum;
                }

                int offset2 = offset + referenceList.Count;
                if (offset2 < result.RowCount)
                {
                    result[offset2, p] = weightsum;
                }

                int offset3 = offset2 + referenceList.Count;
                if (offset3 < result.RowCount)
                {
                    result[offset3, p] = sumweightdepths;
                }
            }


            if (bestCost > threshold)
            {
                // The index is stored 1-based so that 0 can mean no match.
                result[0, p] = bestReferenceIndex + 1;
            }
            else
            {
                result[0, p] = 0;
            }

            result[1, p] = bestCost;
        }

        private static bool ApplyFitConstraintsForNotFeature(float fitvaluep, float notfeature_fitconstraintsp)
        {
            // Any constraint below -9.9 makes this check fail, so such a not-feature never rejects
            // a reference.
            if (notfeature_fitconstraintsp < -9.9)
            {
                return false;
            }

            if (fitvaluep < notfeature_fitconstraintsp)
            {
                return false;
            }

            return true;
        }

        private static bool ApplyDepthConstraintsForNotFeature(float depthvaluep, float absolutedepthconstraintp)
        {
            // As with the fit check, a constraint below -9.9 makes the depth check fail.
            if (absolutedepthconstraintp < -9.9)
            {
                return false;
            }

            if (depthvaluep < absolutedepthconstraintp)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The threshold is the CalcDepth of the feature at 1-based relativepos times
        /// relativefactor.
        /// </summary>
        private static bool ApplyRelativeDepthConstraintForNotFeature(float depthvaluep, int relativepos, float relativefactor,
            List<UsgsFeature> features)
        {
            if (features.Count < relativepos)
            {
                return false;
            }

            var absolutedepthconstraint = features[relativepos - 1].CalcDepth * relativefactor;
            if (depthvaluep < absolutedepthconstraint)
            {
                return false;
            }

            return true;
        }
    }
}
