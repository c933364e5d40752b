/*
 * Decodes a byte buffer of 16-bit samples into a float matrix, two bytes per value with the low
 * byte first. Bil takes rows from a row-major buffer and Bsq takes columns from a column-major
 * one. Flip mirrors each row so that column c goes to columns - 1 - c. Every case hands work to an
 * RtThreader lambda that covers a range of rows (Bil) or columns (Bsq) and computes its own byte
 * index, so ranges need no shared counter. Other interleave values put nothing.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames.Matrix
{
    public class ShortFrameMatrix : FloatMatrix
    {
        public ShortFrameMatrix(BandCount rows, LineWidth columns, byte[] buffer, Interleave interleave,
            bool flip) : base(rows.Value, columns.Value)
        {
            {
                switch (interleave)
                {
                    case Interleave.Bil:
                        if (flip)
                        {
                            // The byte index is 2 * (r * columns + c). With 4 columns, pixel (1,
                            // 2) starts at byte 12 and, flipped, goes to column 1.
                            var runner = new RtThreader((bool cancelRequested, int start, int end) =>
                                {
                                    for (var r = start; r < end; r++)
                                    {
                                        var rLen = r * columns.Value;
                                        for (var c = 0; c < columns.Value; c++)
                                        {
                                            var i = 2 * (rLen + c);
                                            // Example: bytes 0x34 then 0x12 give (0x12 << 8) |
                                            // 0x34 = 0x1234, or 4660. The result always lies in 0
                                            // to 65535.
                                            Put(r, columns.Value - c - 1,
                                                ((buffer[i + 1] << 8) | (0xFF & buffer[i])) & 0xFFFF);
                                        }
                                    }
                                });
                            runner.Execute(rows.Value);
                        }
                        else
                        {
                            // Same decoding as the flipped branch, with pixel (r, c) kept at
                            // column c.
                            var runner = new RtThreader((bool cancelRequested, int start, int end) =>
                                {
                                    for (var r = start; r < end; r++)
                                    {
                                        var rLen = r * columns.Value;
                                        for (var c = 0; c < columns.Value; c++)
                                        {
                                            var i = 2 * (rLen + c);
                                            Put(r, c, ((buffer[i + 1] << 8) | (0xFF & buffer[i])) & 0xFFFF);
                                        }
                                    }
                                }
                            );
                            runner.Execute(rows.Value);
                        }

                        break;
                    case Interleave.Bsq:
                        if (flip)
                        {
                            // Ranges here are columns: Execute gets the column count, and each
                            // call fills whole columns. Column c starts at sample c * rows in the
                            // buffer.
                            var runner = new RtThreader((bool cancelRequested, int start, int end) =>
                                {
                                    for (var c = start; c < end; c++)
                                    {
                                        // Example with 3 rows: column 2, row 1 reads bytes 14 and
                                        // 15, since 2 * (2 * 3 + 1) = 14.
                                        var rLen = c * rows.Value;
                                        for (var r = 0; r < rows.Value; r++)
                                        {
                                            var i = 2 * (rLen + r);
                                            Put(r, columns.Value - c - 1,
                                                ((buffer[i + 1] << 8) | (0xFF & buffer[i])) & 0xFFFF);
                                        }
                                    }
                                }
                            );
                            runner.Execute(columns.Value);
                        }
                        else
                        {
                            var runner = new RtThreader((bool cancelRequested, int start, int end) =>
                                {
                                    for (var c = start; c < end; c++)
                                    {
                                        var rLen = c * rows.Value;
                                        for (var r = 0; r < rows.Value; r++)
                                        {
                                            var i = 2 * (rLen + r);
                                            Put(r, c, ((buffer[i + 1] << 8) | (0xFF & buffer[i])) & 0xFFFF);
                                        }
                                    }
                                }
                            );
                            runner.Execute(columns.Value);
                        }

                        break;
                }
            }
        }
    }
}
