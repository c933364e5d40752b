/*
 * Reads a line of 64-bit floating point samples and stores it as floats, mapping NaN to -1.
 */
using System;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames
{
    public class DoubleFrame : FloatFrame
    {
        public DoubleFrame(BandCount rows, LineWidth lineWidth, BandNames bandNames) : base(rows, lineWidth, bandNames)
        {
        }

        protected override void CopyDataFromBufferIntoLine(DataBuffer buffer, float[] line)
        {
            var doubles = new double[Rows.Value * Columns.Value];
            // Copies buffer.DataSize bytes, which must not exceed the Rows × Columns doubles
            // allocated; for example, 24 bytes yield three doubles.
            Buffer.BlockCopy(buffer.Data, buffer.DataStart, doubles, 0, buffer.DataSize);
            var it = 0;

            foreach (var d in doubles)
            {
                line[it] = double.IsNaN(d) ? -1f : (float)d; // ML.Net api does not handle double type vectors as of 2023-08-28
                it++;
            }
        }
    }
}
