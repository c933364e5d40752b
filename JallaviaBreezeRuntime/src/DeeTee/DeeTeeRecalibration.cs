using System;
using System.Linq;

namespace Jallavia.Breeze.Runtime.DeeTee
{
    public static class DeeTeeRecalibration
    {

        /// <summary>
        /// Calculates the reordering indexes for one DIH
        /// </summary>
        /// <param name="DLe">Distance to last lens</param>
        /// <param name="DHe">Distance to last and Haily element</param>
        /// <param name="PixelSizeLe">Pixel size of the superpixel in the last lens</param>
        public static int[] GetReordering(float S0, float SD, float DLe, float DHe, float PixelSizeLe, float PixelSizeHe, float PixelSizeEncapsulationHe, int numberOfPixels)
        {
            //The number of pixels to use for the calibration.
            var numberOfPixelsToUse = numberOfPixels / 2;

            //These are the x for Haily (the y coordinate for a vertical Haily).
            var xHe = Enumerable.Range(0, numberOfPixelsToUse)
                .Select(p => (PixelSizeEncapsulationHe / 2f + p * (PixelSizeHe + PixelSizeEncapsulationHe)) * (S0 / (SD + DHe)));
            // Same position formula as xLe, evaluated per index for the regression sums.
            var uz = (int p) => p * PixelSizeLe * (S0 / (SD + DLe));
            var xLe = Enumerable.Range(0, numberOfPixelsToUse)
                .Select(p => p * PixelSizeLe * (S0 / (SD + DLe)));

            var xPhe = xHe.Sum() / numberOfPixelsToUse;
            var xPle = xLe.Sum() / numberOfPixelsToUse;

            // Least-squares fit of Haily positions against lens positions over half the pixels.
            var denominator = Enumerable.Range(0, numberOfPixelsToUse)
                .Select(p => Math.Pow(uz(p) - xPle, 2)).Sum();

            var nominator = Enumerable.Range(0, numberOfPixelsToUse)
                .Select(p => (xHe.ElementAt(p) - xPhe) * (uz(p) - xPle)).Sum();

            //The factor
            var b = nominator / denominator;

            //The offset
            var a = xPhe - b * xPle;
            // Maps each half-index through the fitted line and rounds to an integer pixel index.
            var yRe = Enumerable.Range(0, numberOfPixelsToUse).Select(p => a + b * p).Select(d => Math.Round(d)).Select(Convert.ToInt32);


            // Mirrors the first half around the centre and offsets the second half by the half
            // count, so the result has 2 * (numberOfPixels / 2) entries; with an odd count the
            // last pixel is left out.
            return yRe.Reverse().Select(i => numberOfPixelsToUse - 1 - i).Concat(yRe.Select(i => i + numberOfPixelsToUse)).ToArray();
        }



        /// <summary>
        /// Scales each pixel's distance from CenterPixel by (SD + DLe) / (SD + DHe); e.g.
        /// CenterPixel 50, ratio 1.1, pixel 61 maps to 50 + 11 * 1.1 = 62.1, index 61.
        /// </summary>
        public static int[] GetReordering2(float SD, float DLe, float DHe, float CenterPixel, int numberOfPixels)
        {
            int[] retArray = new int[numberOfPixels];

            // Multiplied in and divided out again, so it does not change the result.
            float pixelsize_factor = 1.5f;

            for (int p = 0; p < numberOfPixels; p++)  // Start all calculations from the center pixel
            {
                // CenterPixel is 1-based, so the calculation uses 1-based pixel numbers.
                int pixelnr = p + 1;
                float pixelshift = (pixelnr - CenterPixel) * pixelsize_factor;
                float pixelnr_hail = pixelshift * (SD + DLe) / (SD + DHe) / pixelsize_factor + CenterPixel;

                double rounded = Math.Round((pixelnr_hail));

                // Back to 0-based and clamped into the array, so edge pixels can repeat.
                retArray[p] = Math.Max(0, Math.Min((int)rounded - 1, numberOfPixels - 1));
            }

            return retArray;
        }
    }
}
