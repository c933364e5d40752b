/*
 * Summarizes the model's predictions for the cached factor over a spatial object's pixels as an
 * average, trimmed min and max, and standard deviation. Perform finds the factor's index and the
 * model frames for the cached analysis, then delegates to the static CalculateStatistics.
 * PixelStatisticsDescriptor also calls that method, passing raw or reference frames and a band
 * index. CalculateStatistics walks the object's pixels twice: once to sum and collect the values,
 * and once to add up squared deviations from the mean.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using System;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;

public sealed class PlsPredSpatialDescriptor : AbstractModelDescriptor
{
        public PlsPredSpatialDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            AddOutput("average");
            AddOutput("min");
            AddOutput("max");
            AddOutput("std");
        }

        public override Analyse.ModelType ModelType => Analyse.ModelType.Quantification;

        public override bool Average => false;

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // The factor index selects the row read from each model frame, as the band index does
            // for raw frames.
            var factorIndex = CachedAnalyse.FactorHolder.GetFactorIndex(CachedFactor);
            var list = framesAndRefs.Frames.ModelFrames(CachedAnalyse);
            return CalculateStatistics(spatialObject, list, factorIndex);
        }

        /// <summary>
        /// Returns average, 5th-percentile min, 95th-percentile max and sample standard deviation
        /// over the object's pixels.
        /// </summary>
        public static float[] CalculateStatistics(ISpatialObject spatialObject, RtFrameStackList.RealtimeFrameList frames, int index)
        {
            // Sized for the full width times height; only the first count entries are filled and
            // sorted.
            var valueArray = new float[spatialObject.Width * spatialObject.Height];
            double sum = 0;
            var count = 0;
            // count advances once per pixel, so it ends as the number of pixels visited and bounds
            // the sort range.
            spatialObject.ForEveryPixel((x, y) =>
            {
                // Frame row y, then band or factor row index, then column x.
                var value = frames[y][index, x];
                sum += value;
                valueArray[count++] = value;
            });
            Array.Sort(valueArray, 0, count);
            var min = 0f;
            var max = 0f;
            var std = 0f;
            // With no pixels every output is 0.
            if (count <= 0)
            {
                return new[] { (float)sum, min, max, std };
            }
            //Use 5% and 95% as min/max
            min = valueArray[(int)(count * 0.05)];
            // Indexes truncate toward zero. E.g. 40 pixels give min at sorted index 2 and max at
            // index 38, and 10 pixels give indices 0 and 9.
            max = valueArray[(int)(count * 0.95)];
            // The mean covers every pixel and is not trimmed like min and max.
            float average = (float)(sum / count);
            
            float sumsq = 0;
            spatialObject.ForEveryPixel((x, y) =>
            {
                var value = frames[y][index, x];
                sumsq += MathF.Pow(value - average, 2);
            });
            // Divides by n-1 (sample variance); a single pixel divides by zero.
            sumsq = sumsq / (count - 1);
            std = MathF.Sqrt(sumsq);
            return new[] { average, min, max, std };
        }

        public class PlsPredSpatialDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new PlsPredSpatialDescriptor(this);
            }

            public override string Name => "PlsPredSpatial";
        }
}
