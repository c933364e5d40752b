/*
 * Descriptor that summarises a dark or white spectral reference. It averages the reference frames
 * into one frame, takes for each column the value at the 95th percentile over its rows, and
 * reports the min, mean, median, max, standard deviation and std-to-mean ratio of those column
 * values.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Type;
using NLog;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary
{
    public class ReferenceDescriptor : AbstractDescriptor
    {
        public class ReferenceDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return (new ReferenceDescriptor(this));
            }

            public override string Name => "Reference";
        }

        private readonly TextParameter _typeParameter;

        public ReferenceDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            // Only the exact text "dark" selects the dark reference; any other value, including
            // the empty default, uses the white reference.
            AddParameter(_typeParameter = new TextParameter("type", ""));
            AddOutput("min");
            AddOutput("mean");
            AddOutput("median");
            AddOutput("max");
            AddOutput("std");
            AddOutput("stderr");
        }

        public override float[]? Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            var reference = _typeParameter.ValueStr.Equals("dark") ? (SpectralReference?)framesAndRefs.DarkReference : framesAndRefs.WhiteReference;
            if (reference == null)
            {
                // There is no output when the chosen reference is absent.
                return (null);
            }
            var top95Percent = new Top95PercentMaxValues(CalculateTop95MaxValues(new AverageFrame(reference.ReadFrames())));

            return [top95Percent.Min, top95Percent.Mean, top95Percent.Median, top95Percent.Max,  top95Percent.Std, top95Percent.StdError];
        }

        internal static float[] CalculateTop95MaxValues(Frame frame)
        {
            BandCount rows = frame.Rows;
            int numCols = frame.Columns.Value;
            float[] max95 = new float[numCols];
            float[] tmp = new float[rows.Value];
            for (int i = 0; i < numCols; i++)
            {
                for (int j = 0; j < rows.Value; j++)
                {
                    tmp[j] = frame[j, i];
                }
                Array.Sort(tmp);
                // The index is floor(rows × 0.95) into the ascending sort; for example, 100 rows
                // give index 95, and 20 rows give index 19.
                max95[i] = tmp[(int)(tmp.Length * 0.95)];
            }
            return (max95);
        }

        public class Top95PercentMaxValues
        {
            public Top95PercentMaxValues(float[] top95MaxValues)
            {
                // Each value is truncated to int before summing, so 3.7 and 4.2 add as 3 and 4;
                // the sum is then divided by the count as a float.
                Mean = 0;
                foreach (float t in top95MaxValues)
                {
                    Mean += (int)t;
                }
                Mean /= top95MaxValues.Length;
                var v = top95MaxValues.Select(t => t - Mean).Select(v => v * v).Sum();
                // Sample standard deviation with an n-1 divisor around that mean; StdError here is
                // Std divided by Mean.
                Std = MathF.Sqrt(v / (top95MaxValues.Length - 1));
                StdError = Std / Mean;
                // Sorting happens after the mean, in place on the caller's array. For an even
                // count the median takes the upper middle element, so 4 values give index 2.
                Array.Sort(top95MaxValues);
                // With an empty array, Min, Median and Max keep their default of 0.
                if (top95MaxValues.Length > 0)
                {
                    Min = top95MaxValues[0];
                    Median = top95MaxValues[top95MaxValues.Length / 2];
                    Max = top95MaxValues[^1];
                }
            }

            public float Min { get; }
            public float Mean { get; }
            public float Median { get; }
            public float Max { get; }
            public float Std { get; }
            public float StdError { get; }
        }
    }
}
