using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Usgs;

/// <summary>
/// Per-feature limits read from the reference's setup as scalars suffixed with the feature index,
/// e.g. "fitMin1". A missing setup or a limit below -9.9 switches that limit off.
/// </summary>
public class CostConstraints
{
    private const float Off = -10;

    private static float Read(RtModelParameters.RtModuleSetup setup, string name, int featureIndex) =>
        setup?.GetScalarFloat(name + featureIndex, Off) ?? Off;

    private static bool Within(float value, float min, float max) =>
        (min < -9.9 || value >= min) && (max < -9.9 || value <= max);

    /// <summary>
    /// The pixel's reflectance at both shoulders of the feature must lie within
    /// continuumMin..continuumMax.
    /// </summary>
    public class ContinuumConstraints
    {
        private readonly float _min;
        private readonly float _max;

        public ContinuumConstraints(RtModelParameters.RtModuleSetup setup, int featureIndex)
        {
            _min = Read(setup, "continuumMin", featureIndex);
            _max = Read(setup, "continuumMax", featureIndex);
        }

        public bool ApplyContinuumConstraints(Matrix<float> data, int p, UsgsFeature feature) =>
            Within(data[feature.LeftPos, p], _min, _max) && Within(data[feature.RightPos, p], _min, _max);
    }

    /// <summary>
    /// The measured band depth must lie within depthMin..depthMax.
    /// </summary>
    public class DepthConstraints
    {
        private readonly float _min;
        private readonly float _max;

        public DepthConstraints(RtModelParameters.RtModuleSetup setup, int featureIndex)
        {
            _min = Read(setup, "depthMin", featureIndex);
            _max = Read(setup, "depthMax", featureIndex);
        }

        public bool ApplyDepthConstraints(float depth) => Within(depth, _min, _max);
    }

    /// <summary>
    /// The fit (R²) must be at least fitMin.
    /// </summary>
    public class FitConstraints
    {
        private readonly float _min;

        public FitConstraints(RtModelParameters.RtModuleSetup setup, int featureIndex)
        {
            _min = Read(setup, "fitMin", featureIndex);
        }

        public bool ApplyFitConstraints(float fit) => Within(fit, _min, Off);
    }
}
