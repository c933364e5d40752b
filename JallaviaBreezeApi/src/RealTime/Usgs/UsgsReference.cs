using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.RealTime.Unmixing;

namespace Jallavia.Breeze.Api.RealTime.Usgs;

/// <summary>
/// One USGS reference: the features a pixel must show, the not-features that rule it out, and
/// the limits on the weighted sums of the features that pass.
/// </summary>
public class UsgsReference
{
    public enum DepthType
    {
        Absolute,
        Relative
    }

    public List<UsgsFeature> Features;

    public List<UsgsNotFeature> NotFeatures;

    public FitDepthConstraints WeightedFitDepthConstraints;

    public UsgsReference(List<UsgsFeature> features, List<UsgsNotFeature> notFeatures,
        FitDepthConstraints weightedFitDepthConstraints)
    {
        Features = features;
        NotFeatures = notFeatures;
        WeightedFitDepthConstraints = weightedFitDepthConstraints;
    }

    /// <summary>
    /// A feature between a left shoulder (bands LeftMinPos..LeftMaxPos) and a right shoulder
    /// (bands RightMinPos..RightMaxPos); the continuum is the straight line through the shoulder
    /// averages against their average wavelengths.
    /// </summary>
    public abstract class AbstractFeature
    {
        public int LeftMinPos;
        public int LeftMaxPos;
        public int RightMinPos;
        public int RightMaxPos;

        public float LeftAvgwl;
        public float RightAvgwl;

        /// <summary>
        /// Wavelengths of the bands LeftMinPos..RightMaxPos, indexed from 0.
        /// </summary>
        public float[] ContiuumWavelength;

        /// <summary>
        /// Band depth 1 - R/Rc of the reference at the feature's centre band.
        /// </summary>
        public float CalcDepth;

        protected void InitContinuum(float[] wavelength, Vector<float> values, int leftMinPos, int leftMaxPos,
            int rightMinPos, int rightMaxPos)
        {
            LeftMinPos = leftMinPos;
            LeftMaxPos = leftMaxPos;
            RightMinPos = rightMinPos;
            RightMaxPos = rightMaxPos;

            LeftAvgwl = Average(LeftMinPos, LeftMaxPos, i => wavelength[i]);
            RightAvgwl = Average(RightMinPos, RightMaxPos, i => wavelength[i]);
            ContiuumWavelength = wavelength[LeftMinPos..(RightMaxPos + 1)];

            float left = Average(LeftMinPos, LeftMaxPos, i => values[i]);
            float right = Average(RightMinPos, RightMaxPos, i => values[i]);
            int centre = (LeftMaxPos + RightMinPos) / 2;
            float continuum = left + (right - left) * (wavelength[centre] - LeftAvgwl) / (RightAvgwl - LeftAvgwl);
            // A zero continuum counts as no absorption, as in ContinuumRemoval.
            CalcDepth = continuum == 0 ? 0 : 1 - values[centre] / continuum;
        }

        private static float Average(int from, int to, Func<int, float> value)
        {
            return Enumerable.Range(from, to - from + 1).Sum(value) / (to - from + 1);
        }
    }

    /// <summary>
    /// A feature that must not be present: a fit of at least FitConstraint and a depth of at least
    /// the absolute limit, or the factor times the measured depth of feature
    /// RelativeDepthConstraintPos (from 1) of reference RelativeDepthConstraintIndex, rules the
    /// reference out.
    /// </summary>
    public class UsgsNotFeature : AbstractFeature
    {
        public Vector<float> Data;

        public Vector<float>[] BlockData;

        public float Depth;

        public DepthType DepthType;

        public float AbsoluteDepthConstraint;

        public float FitConstraint;

        public int RelativeDepthConstraintIndex;

        public int RelativeDepthConstraintPos;

        public float RelativeDepthConstraintFactor;

        public UsgsNotFeature(Reference reference, int leftMinPos, int leftMaxPos, int rightMinPos, int rightMaxPos,
            int blocks)
        {
            InitContinuum(reference.Wavelength, reference.Data, leftMinPos, leftMaxPos, rightMinPos, rightMaxPos);

            // The continuum-removed reference, its deepest point by absolute depth, then the mean
            // subtracted, as UsgsFeature does.
            Data = CreateVector.Dense<float>(RightMaxPos - LeftMinPos + 1);
            ContinuumRemoval.RemoveContinuum(reference.Data.ToColumnMatrix(), this, Data);
            foreach (float v in Data)
            {
                if (Math.Abs(1 - v) >= Math.Abs(Depth))
                    Depth = 1 - v;
            }

            Data.Subtract(Data.Sum() / Data.Count, Data);

            BlockData = new Vector<float>[blocks];
            for (int i = 0; i < blocks; i++)
                BlockData[i] = CreateVector.Dense<float>(Data.Count);
        }
    }

    /// <summary>
    /// Limits on the sum of weighted fits and the sum of weighted depths of a reference's
    /// features; a limit below -9.9 is off.
    /// </summary>
    public class FitDepthConstraints
    {
        public float MinFit;

        public float MinDepth;

        public FitDepthConstraints(float minFit, float minDepth)
        {
            MinFit = minFit;
            MinDepth = minDepth;
        }

        public bool ApplyWeightedFitDepthConstraints(float correlationSum, float weightSum)
        {
            if (MinFit >= -9.9 && correlationSum < MinFit)
                return false;

            return MinDepth < -9.9 || weightSum >= MinDepth;
        }
    }
}
