using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Runtime.Tcp;

namespace Jallavia.Breeze.Runtime.Util.Prediction.Line
{
    public abstract class BasePredictionLine
    {
        public PredictionLineType Type { get; protected set; }

        public enum PredictionLineType
        {
            SampleClassificationVector = 1,
            ClassificationVector = 2,
            NoMethod = ClassificationVector,
            QuantificationVector = 3,
            NoPropertyMethod = QuantificationVector,
            RgbVector = 4,
            Red = RgbVector
        }

        /**
         * Sum up all PredictionLines data lengths
         * Return amount of bytes and StreamType
         *   PredictionLines if all PredictionLine is non-rgb
         *   else RgbPixelLine if any PredictionLine is rgb
         */
        public static (int, StreamType) GetDataLengthAndStreamType(List<BasePredictionLine> predictionLines)
        {
            var dataLength = 0;
            StreamType streamType = StreamType.PredictionLines;
            foreach (var predictionLine in predictionLines)
            {
                // Bytes, not columns: a 10-column quantification line adds 40, a 10-column class
                // line adds 10.
                dataLength += predictionLine.ByteCount;
                if(predictionLine is RgbPredictionLine)
                    streamType = StreamType.RgbPixelLine;
            }
            return (dataLength, streamType);
        }

        /// <summary>
        /// Length of line in bytes
        /// </summary>
        public abstract int ByteCount { get; }

        /// <summary>
        /// Get float value at column index (y/x axis)
        /// </summary>
        /// <param name="index"> Column index </param>
        /// <returns></returns>
        public abstract float GetFloatValue(int index);

        /// <summary>
        /// Copy the line data byte by byte into destination buffer with optional offset
        /// </summary>
        /// <param name="dest"> Destination byte data </param>
        /// <param name="dstOffset"> DestinationOffset </param>
        public abstract void CopyDataForTransfer(byte[] dest, int dstOffset = 0);
        /// <summary>
        /// Get internal byte[] reference request - use with caution! 
        /// Note! Internal byte[] may be of length 64 which is the size for HighSpeedClient communications
        /// But the pixel/class values reserved in low indexes and empty elements are set to 0
        /// </summary>
        /// <returns> internal byte[] </returns>
        public abstract byte[] GetReferenceToDataForTransfer();
        /// <summary>
        /// Copy the line with same un-referenced data
        /// </summary>
        /// <returns> Copy of the line </returns>
        public abstract BasePredictionLine Copy();
    }
}
