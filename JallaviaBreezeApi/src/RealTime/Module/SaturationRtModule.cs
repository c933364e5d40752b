using System;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Module
{

    /// <summary>
    /// The Saturation Module is a Real-Time Module that counts the pixels with too many saturated bands
    /// and sets all values of such pixels to zero.
    /// </summary>
    public class SaturationRtModule : IRtModule
    {

        #region Properties
        /// <summary>
        /// When the max signal is invalid this is 0, which disables the saturation step entirely.
        /// </summary>
        public readonly int _maxSaturated;
        private readonly float _maxSaturatedBandValue;

        #endregion

        /// <summary>
        /// The Constructor of the Saturation Module.
        /// </summary>
        /// <param name="maxSignal">
        /// Max signal stored in the white reference frame. If it is not valid, no saturation handling is done.
        /// </param>
        /// <param name="maxSaturated">Maximum number of saturated bands allowed for a pixel</param>
        public SaturationRtModule(MaxSignal maxSignal, int maxSaturated = 0)
        {
            var valid = MaxSignal.Valid(maxSignal);
            _maxSaturated = valid ? maxSaturated : 0;
            // The threshold is 99% of the max signal but never below 1000; with an invalid signal
            // it is 1000.
            _maxSaturatedBandValue = Math.Max(1000, (valid ? maxSignal.Value * 0.99f : 0f));
        }



        /// <summary>
        /// Does nothing; saturation needs the per-block counts, which only the BlockInfo overload
        /// receives.
        /// </summary>
        public void Apply(FloatMatrix xMatrix, int block) { }

        #region Base Module


        public void Apply(FloatMatrix xMatrix, BlockInfo blockInfo)
        {
            var matrix = xMatrix.Matrix;


            //saturation
            if (_maxSaturated > 0)
            {
                // One count of saturated bands per pixel column of the block.
                var saturated = blockInfo.Saturated;
                int cols = saturated.Length;

                int rows = matrix.RowCount;
                for (int x = 0; x < cols; x++)
                {
                    // A pixel is blanked only when its count exceeds the limit; exactly the limit
                    // is kept.
                    if (saturated[x] > _maxSaturated)
                    {
                        blockInfo.NumberSaturatedPixelsInBlock++;
                        for (int y = 0; y < rows; y++)
                        {
                            // Zeroing every band marks the pixel so that later steps such as
                            // PLS-DA Append skip it.
                            matrix[y, x] = 0;
                        }                      

                    }
                }
            }

        }

        #endregion


        public override string ToString()
        {
            return "Saturation";
        }

        public void CleanUp() { }
    }
}
