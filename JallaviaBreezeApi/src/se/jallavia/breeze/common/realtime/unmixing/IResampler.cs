/*
 * Declares spectrum resampling and adds a default TryResample that, for a GaussianResampler, falls
 * back to linear resampling on any exception and rethrows for every other implementation.
 */
namespace se.jallavia.breeze.common.realtime.unmixing
{
    public interface IResampler
    {
        float[] Resample(float[] data, float[] w1, float[] w2);

        /// <summary>
        /// As a default interface member it is reachable only through an IResampler reference.
        /// </summary>
        public float[] TryResample(float[] inputData, float[] wl, float[] resampledWl)
        {
            try
            {
                return Resample(inputData, wl, resampledWl);
            }
            catch
            {
                if (this is GaussianResampler)
                {
                    return new LinearResampler().Resample(inputData, wl, resampledWl);
                }

                throw;
            }
        }
    }
}
