/*
 * Holds a line of RGB bytes, three per pixel when built from a pixel width. The bytes are
 * transferred as they are.
 */
using System;
using System.Linq;

namespace Jallavia.Breeze.Runtime.Util.Prediction.Line
{
    public class RgbPredictionLine : PredictionLine
    {
        public readonly byte[] Line;
        public int Width;

        public RgbPredictionLine(int origWidth)
        {
            Type = PredictionLineType.RgbVector;
            // For example, origWidth 640 gives Width 1920 and a zero-filled buffer of 1920 bytes.
            Width = origWidth * 3;
            Line = new byte[Width];
        }

        public RgbPredictionLine(ReadOnlySpan<byte> classArray)
        {
            // Copies the span into a new array, so the line does not depend on the source. Width
            // stays 0 with this constructor.
            Line = new byte[classArray.Length];
            Type = PredictionLineType.RgbVector;
            classArray.CopyTo(Line);
        }

        public override int ByteCount => Line.Length;

        public override float GetFloatValue(int index)
        {
            return Line[index];
        }

        /// <summary>
        /// GetValue at index
        /// </summary>
        public byte this[int index] => Line[index];

        public override void CopyDataForTransfer(byte[] dest, int dstOffset = 0)
        {
            Buffer.BlockCopy(Line, 0,dest, dstOffset, Line.Length); 
        }

        public override byte[] GetReferenceToDataForTransfer()
        {
            return Line;
        }

        public override BasePredictionLine Copy()
        {
            // Goes through the span constructor, so the copy gets its own byte array.
            return new RgbPredictionLine(GetReferenceToDataForTransfer());
        }

        public override string ToString()
        {
            return string.Join(", ", Line) + " (rgb values)";
        }
    }
}
