/*
 * Resamples values onto new positions by straight-line interpolation between the two source points
 * that bracket each target, and extrapolates from the first or last pair outside the source range.
 * Source positions must ascend and number at least two.
 */
using SkiaSharp;
using OpenCvSharp;

namespace se.jallavia.breeze.common.realtime.unmixing
{
    public class LinearResampler : IResampler
    {
        public float[] Resample(float[] input, float[] w1, float[] w2)
        {
            var resampled = new float[w2.Length];

            for (int i = 0; i < w2.Length; i++)
            {
                float x = w2[i];
                if (x < w1[0])
                {
                    resampled[i] = Interpolate(w1[0], w1[1], input[0], input[1], w2[i]);
                }
                else if (x > w1[w1.Length - 1])
                {
                    resampled[i] = Interpolate(w1[w1.Length - 2], w1[w1.Length - 1], input[input.Length - 2],
                        input[input.Length - 1], w2[i]);
                }
                else
                {
                    // The first j with x <= w1[j] brackets x. For example, w1 {0,10,20} with input
                    // {1,3,7} and x 15 gives 3 + 0.4 * 5 = 5.
                    for (int j = 1; j < w1.Length; j++)
                    {
                        if (x <= w1[j])
                        {
                            resampled[i] = Interpolate(w1[j - 1], w1[j], input[j - 1], input[j], w2[i]);
                            break;
                        }
                    }
                }
            }

            return resampled;
        }

        private static float Interpolate(float x1, float x2, float y1, float y2, float x)
        {
            float slope = (y2 - y1) / (x2 - x1);
            float intercept = y1;
            return slope * (x - x1) + intercept;
        }
    }
}
