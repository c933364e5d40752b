/*
 * Fills a float matrix from a byte buffer of rows by columns samples, one byte per value. Bil
 * reads the buffer row by row and Bsq reads it column by column. Flip mirrors each row so that
 * column c lands at columns - 1 - c. Other interleave values put nothing.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames.Matrix
{
    public class ByteFrameMatrix : FloatMatrix
    {
        public ByteFrameMatrix(BandCount rows, LineWidth columns, byte[] buffer, Interleave interleave, bool flip) : base(rows.Value, columns.Value)
        {
            int i = 0;
            switch (interleave)
            {
                case Interleave.Bil:
                    if (flip)
                    {
                        // Example with 4 columns: the first four bytes fill row 0 at columns 3, 2,
                        // 1 and 0.
                        for (var r = 0; r < rows.Value; r++)
                            for (var c = 0; c < columns.Value; c++)
                                Put(r, columns.Value - c - 1, buffer[i++]);
                    }
                    else
                    {
                        for (var r = 0; r < rows.Value; r++)
                            for (var c = 0; c < columns.Value; c++)
                                Put(r, c, buffer[i++]);
                    }

                    break;
                case Interleave.Bsq:
                    if (flip)
                    {
                        for (var c = 0; c < columns.Value; c++)
                            for (var r = 0; r < rows.Value; r++)
                                Put(r, columns.Value - c - 1, buffer[i++]);
                    }
                    else
                    {
                        // The buffer is read column-major: with 3 rows, bytes 0 to 2 fill column 0
                        // and byte 3 starts column 1.
                        for (var c = 0; c < columns.Value; c++)
                            for (var r = 0; r < rows.Value; r++)
                                Put(r, c, buffer[i++]);
                    }

                    break;
            }
        }
    }
}
