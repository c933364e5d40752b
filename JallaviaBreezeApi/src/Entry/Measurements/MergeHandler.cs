/*
 * Merges a list of measurements: Perform forwards the progress reporter and the list to
 * MergeVertical and does not pass the type string on.
 */
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.HardwareSDK.Device.Util;

namespace Entry.Measurements
{
    public class MergeHandler
    {
        /// <summary>
        /// The type argument is accepted but not read, so every call takes the vertical merge path.
        /// </summary>
        public static void Perform(IBreezeProgress progress, 
            List<Measurement> measurements, string type)
        {
            MergeVertical(progress, measurements);
        }

        public static void MergeVertical(IBreezeProgress progress, List<Measurement> measurements)
        {
        }
    }
}
