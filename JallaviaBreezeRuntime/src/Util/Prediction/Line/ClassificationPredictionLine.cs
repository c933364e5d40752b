/*
 * Holds one row of class ids as bytes, one byte per column, ready to copy into a transfer buffer.
 * Type records whether the row comes from a sample analysis.
 */
using Jallavia.Breeze.Api.RealTime.Frames;
using System.Linq;
using System;

namespace Jallavia.Breeze.Runtime.Util.Prediction.Line
{
    public class ClassificationPredictionLine : PredictionLine
    {
        private readonly byte[] _line;

        /// <summary>
        /// Reads row `row` of the model frame and casts each column value to a byte. The line
        /// length equals the frame's column count.
        /// </summary>
        public ClassificationPredictionLine(RtModelFrame modelFrame, bool isSample, int row)
        {
            Type = isSample ? PredictionLineType.SampleClassificationVector : PredictionLineType.ClassificationVector;

            var columns = modelFrame.Columns.Value;
            _line = new byte[columns];

            for (var i = 0; i < columns; i++)
            {
                _line[i] = (byte) modelFrame[row, i];
            }
        }

        /// <summary>
        /// Wraps the given array without copying it, so changes through the indexer or Fill also
        /// change the caller's array.
        /// </summary>
        public ClassificationPredictionLine(byte[] classArray, bool isSample)
        {
            Type = isSample ? PredictionLineType.SampleClassificationVector : PredictionLineType.ClassificationVector;

            _line = classArray;
        }

        public override int ByteCount => _line.Length;

        public override float GetFloatValue(int index)
        {
            return _line[index];
        }

        /// <summary>
        /// GetValue/SetValue at index
        /// </summary>
        /// <param name="index"> Column index </param>
        /// <returns></returns>
        public byte this[int index]
        {
            get { return _line[index]; }
            set { _line[index] = value; }
        }

        /// <summary>
        /// Reset and fill up the line with a value
        /// </summary>
        public void Fill(byte value)
        {
            Array.Fill(_line, value);
        }
        /// <summary>
        /// Does the same as Fill and overwrites every byte with the value.
        /// </summary>
        public void SetDataForTransfer(byte value)
        {
            Array.Fill(_line, value);
        }

        public bool AllAreSameClass(byte classId)
        {
            // Returns true for an empty line, because All holds when there are no elements.
            return _line.All(x => x == classId);
        }

        public override void CopyDataForTransfer(byte[] dest, int dstOffset = 0)
        {
            // Copies _line.Length bytes, so dest must have that much room from dstOffset onward.
            Buffer.BlockCopy(_line, 0, dest, dstOffset, _line.Length);
        }

        public override byte[] GetReferenceToDataForTransfer()
        {
            // Returns the live array, and writes to it change this line.
            return _line;
        }

        public override BasePredictionLine Copy()
        {
            // Clones the array so the copy is independent. The sample flag is rebuilt from Type so
            // the copy keeps the same line type.
            return new ClassificationPredictionLine((byte[])_line.Clone(), Type.Equals(PredictionLineType.SampleClassificationVector));
        }
        public override string ToString()
        {
            // For example, bytes 1, 0, 2 from a non-sample analysis print as "1, 0, 2 (object
            // classes)".
            return string.Join(", ", _line) + " (" + (Type == PredictionLineType.SampleClassificationVector ? "background/object" : "object classes") + ")";
        }
    }
}
