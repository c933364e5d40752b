using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using Jallavia.Breeze.Api.Util;
using System;

namespace Jallavia.Breeze.Api.RealTime.Usgs;

/// <summary>
/// Class for storing a starting point feature for the usgs endmember algorithm. The structure is similar to UsgsAbsorption
/// but support is for ModuleSetups, and an additional constructor is needed for supporting unique coupling between
/// runtime modeling and usgs features
/// </summary>
public class UsgsFeature : UsgsReference.AbstractFeature
{
    #region Parameters

    public int LeftPos; // index lωmin of left continuum
    public int RightPos; // index lωmax of right continuum
    public int DepthPos; // index lωx of feature depth

    public float Weight; // IWi bandwidth-weighted position significance

    public float Depth;
#pragma warning restore 1591
    /// <summary>
    /// feature vector of length lωmaxmin+1 from lωmin to lωmax
    /// continuum removed and subtracted the mean
    /// </summary>
    public Vector<float> Data;

    /// <summary>
    /// [optional] Block weighted feature vectors for co-averages and co-derivatives
    /// </summary>
    public Vector<float>[] BlockData;

    public float SumSqrt;

    #region Constraints

    public CostConstraints.ContinuumConstraints ContinuumConstraints;
    public CostConstraints.DepthConstraints DepthConstraints;
    public CostConstraints.FitConstraints FitConstraints;

    #endregion

    #endregion

#pragma warning disable 1591
    /// <summary>
    /// ctor from reference and left and right indicies of the feature structure
    /// left, right, and weight can all be obtained from UsgsFeature.Weight function
    /// </summary>
    /// <param name="reference">
    /// reference spectrum from which to copy left and right values
    /// NOTE: reference must have dimension greater than or equal to rightPos
    /// </param>
    /// <param name="leftPos">
    /// left index of the UsgsFeature
    /// NOTE: leftPos must be greater than or equal to zero
    /// </param>
    /// <param name="rightPos">
    /// right index of the UsgsFeature
    /// NOTE: rightPos must be less than or equal to the dimension of reference
    /// </param>
    /// <param name="weight">
    /// The weighting value of the feature
    /// Typical values are 0 to 1. However, the algorithm does not restrict range
    /// </param>
    public UsgsFeature(Reference reference, int leftPos, int rightPos, float weight, int featureIndex = 0, int blocks = 1, RtModelParameters.RtModuleSetup setup = null)
    {
        LeftPos = leftPos;
        RightPos = rightPos;
        Weight = weight;

        Data = CreateVector.Dense<float>(RightPos - LeftPos + 1);
        ContinuumRemoval.RemoveContinuum(reference.Data.ToColumnMatrix(), LeftPos, RightPos, Data);
        InitContinuum(reference.Wavelength, reference.Data, LeftPos, LeftPos, RightPos, RightPos);

        CalculateMinimumDepthAndPosFromContinuumRemoved();

        // Subtract mean
        var mean = 1.0f * Data.Sum() / Data.Count;
        Data.Subtract(mean, Data);

        // Pointwise square
        var data2 = Data.PointwiseMultiply(Data);

        // Calculate square root of the sum of squared values for the feature
#if NETCOREAPP 
        SumSqrt = MathF.Sqrt(data2.Sum());
#else
        SumSqrt = (float)Math.Sqrt(data2.Sum());
#endif

        BlockData = new Vector<float>[blocks];
        for (int i = 0; i < blocks; i++)
            BlockData[i] = CreateVector.Dense<float>(Data.Count);

        ContinuumConstraints = new CostConstraints.ContinuumConstraints(setup, featureIndex);
        DepthConstraints = new CostConstraints.DepthConstraints(setup, featureIndex);
        FitConstraints = new CostConstraints.FitConstraints(setup, featureIndex);
    }
#pragma warning restore 1591

    /// <summary>
    /// Calculate the minimum depth and position of the continuum removed feature
    /// </summary>
    private void CalculateMinimumDepthAndPosFromContinuumRemoved()
    {
        // NOTE depth pos is a point located at x as (image pixel) and y as (wavelength). That is an index depth ON the sensor and the wavelength table
        // BUT the minimum depth is still the index IN the vector since the thing was computed on the vector
        var minDepth = 0.0f;
        var first = true;
        var i = 0;
        foreach (var v in Data)
        {
            var dep = 1 - v;
            var absDepth = Math.Abs(dep);
            if (first)
            {
                minDepth = absDepth;
                first = false;
            }

            if (absDepth >= minDepth)
            {
                minDepth = absDepth;
                Depth = dep;
                DepthPos = i;
            }
            i++;
        }
    }
}
