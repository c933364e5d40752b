/*
 * Holds one model-frame row as floats and exposes it as raw bytes, four per value, for byte-stream
 * transfer. The byte form is built on first request and then kept.
 */
using System;
using Jallavia.Breeze.Api.RealTime.Frames;
using System.Linq;

namespace Jallavia.Breeze.Runtime.Util.Prediction.Line
{
    /// <summary>
    /// Variable Prediction Line, containing handling of byte <--> float(4 byte) conversion for transferring on the line as byte stream.
    /// Note! Http streams do not support float data, but byte/byte array
    /// </summary>
    public class QuantificationPredictionLine : PredictionLine
    {
        private readonly float[] _line;
        private byte[] data;
        public QuantificationPredictionLine(RtModelFrame modelFrame, int row)
        {
            this.Type = PredictionLineType.QuantificationVector;
            
            var columns = modelFrame.Columns.Value;
            _line = new float[columns];

            for (var i = 0; i < columns; i++)
            {
                _line[i] = modelFrame[row, i];
            }
        }

        /// <summary>
        /// With 100 columns, the line is 400 bytes.
        /// </summary>
        public override int ByteCount => _line.Length * sizeof(float);

        public override float GetFloatValue(int index)
        {
            return _line[index];
        }

        public override void CopyDataForTransfer(byte[] dest, int dstOffset = 0)
        {
            // Copies the raw float memory, so the bytes follow the machine's byte order.
            Buffer.BlockCopy(_line, 0, dest, dstOffset, _line.Length * sizeof(float));
        }

        public override byte[] GetReferenceToDataForTransfer()
        {
            // The cached bytes are built once from _line and returned unchanged on every later
            // call.
            if (data != null)
            {
                return data;
            }

            data = new byte[_line.Length * sizeof(float)];
            Buffer.BlockCopy(_line, 0, data, 0, data.Length);
            return data;
        }

        public override BasePredictionLine Copy()
        {
            // Returns this same instance rather than a new one, so a "copy" shares its floats and
            // cached bytes with the original.
            return this;
        }
        public override string ToString()
        {
            return string.Join(", ", _line);
        }
    }
}
