/*
 * Resamples a spectrum onto new positions by Gaussian weighting. Resample derives a FWHM for each
 * target position from the target spacing. It then builds one weight row per target, a Gaussian
 * centred on that target over all source positions and scaled to sum to 1. Each output is the dot
 * product of the input with its row. Both steps run in parallel over targets, each writing only
 * its own row or element, and any failed check surfaces as an exception that
 * IResampler.TryResample catches.
 */
namespace se.jallavia.breeze.common.realtime.unmixing
{
    public class GaussianResampler : IResampler
    {
        /// <summary>
        /// Multiplying a FWHM by this gives the Gaussian sigma.
        /// </summary>
        private const double FWHMTOSIGMA = 0.42466090014401;

        public float[] Resample(float[] inputData, float[] wl, float[] resampledWl)
        {
            float[] resampledData = new float[resampledWl.Length];
            var fwhm = CalculateFWHMFromPositionUnit(resampledWl, 1f);
            // Rows index target positions and columns index source positions, which is the layout
            // GaussianResample reads.
            var weights = Create2dMatrix(resampledWl.Length, wl.Length, 0f);

            if (!GaussianDistribution(wl, resampledWl, fwhm, weights))
            {
                throw new InvalidOperationException("Cannot calculate Gaussian weights");
            }

            if (!GaussianResample(inputData, weights, resampledData))
            {
                throw new InvalidOperationException("Cannot do Gaussian resampling");
            }

            return resampledData;
        }

        private static float[][] Create2dMatrix(int numRow, int numCol, float filledValue)
        {
            var res = new float[numRow][];
            for (int r = 0; r < numRow; r++)
            {
                res[r] = new float[numCol];
                for (int c = 0; c < numCol; c++) res[r][c] = filledValue;
            }

            return res;
        }


        private static readonly float SQRT_PI = MathF.Sqrt(float.Pi);

        /// <summary>
        /// Fills weights with a Gaussian of the given FWHM centred on mu, then divides by the sum
        /// so the weights total 1; this also cancels normalizingFactor. Returns false if every term
        /// underflows to 0, and the 1e-10 keeps sigma above 0 when fwhm is 0.
        /// </summary>
        private static bool GaussianDistribution(float[] inputPositions, float mu, float fwhm, float[] weights)
        {
            var sigma = (float)(fwhm * FWHMTOSIGMA + 1e-10);
            float sum = 0;
            float gFactor = 1.0f / (2.0f * sigma * sigma);
            var normalizingFactor = 1.0f / (sigma * SQRT_PI);


            for (int i = 0; i < inputPositions.Length; i++)
            {
                float dist = inputPositions[i] - mu;
                weights[i] = MathF.Exp(-dist * dist * gFactor) * normalizingFactor;
                sum += weights[i];
            }

            if (sum == 0) return false;
            float invSum = 1.0f / sum;

            for (int i = 0; i < weights.Length; i++)
            {
                weights[i] *= invSum;
            }

            return true;
        }


        private static bool GaussianDistribution(float[] inputPositions, float[] resampledPositions, float[] FWHMs,
            float[][] allWeights)
        {
            // With fewer than two target positions CalculatePixelSize returns an empty array, so a
            // single target fails here; an exception thrown inside the loop reaches the caller
            // wrapped in an AggregateException.
            if (resampledPositions.Length != FWHMs.Length) return false;

            Parallel.For(0, resampledPositions.Length, (i) =>
            {
                var mu = resampledPositions[i];
                var fwhm = FWHMs[i];

                if (!GaussianDistribution(inputPositions, mu, fwhm, allWeights[i]))
                {
                    throw new InvalidOperationException("Cannot calculate Gaussian weights for all positions");
                }
            });

            return true;
        }

        private static bool GaussianResample(float[] inputData, float[][] allWeights, float[] resampledData)
        {
            // Zero target positions fail here; each row must then hold one weight per input value,
            // which is checked on the first row.
            if (allWeights.Length == 0 || inputData.Length == 0) return false;

            if (allWeights[0].Length != inputData.Length) return false;


            Parallel.For(0, resampledData.Length, (i) =>
            {
                float sum = 0f;
                for (int j = 0; j < inputData.Length; j++)
                {
                    sum += inputData[j] * allWeights[i][j];
                }

                resampledData[i] = sum;
            });

            return true;
        }


        private static float[] CalculateFWHMFromPositionUnit(float[] positions, float fwhmPixelSize)
        {
            var pixelSize = CalculatePixelSize(positions);
            var fwhm = new float[pixelSize.Length];
            for (var i = 0; i < pixelSize.Length; i++)
            {
                fwhm[i] = pixelSize[i] * fwhmPixelSize;
            }

            return fwhm;
        }

        /// <summary>
        /// Spacing per position: one-sided differences at the ends and half the distance between
        /// neighbours inside. For example, {400, 410, 430} gives {10, 15, 20}, so with factor 1 the
        /// first target's sigma is about 4.25.
        /// </summary>
        private static float[] CalculatePixelSize(float[] positions)
        {
            if (positions.Length < 2) return Array.Empty<float>();

            var pixelSize = new float[positions.Length];
            pixelSize[0] = Math.Abs(positions[1] - positions[0]);
            for (var i = 1; i < positions.Length - 1; i++)
            {
                pixelSize[i] = Math.Abs((positions[i + 1] - positions[i - 1]) / 2f);
            }

            pixelSize[positions.Length - 1] = Math.Abs(positions[positions.Length - 1] - positions[positions.Length - 2]);

            return pixelSize;
        }
    }
}
