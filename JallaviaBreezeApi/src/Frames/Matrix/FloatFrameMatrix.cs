/*
 * Fills a float matrix from a float buffer laid out as Bil (row-major) or Bsq (column-major). Flip
 * mirrors each row so that column c goes to columns - 1 - c. The first constructor only sizes the
 * matrix. Only the unmirrored Bil case hands work to RtThreader; the other cases walk the buffer
 * in order with one running index. Other interleave values put nothing.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames.Matrix
{
    public class FloatFrameMatrix : FloatMatrix
    {
        public FloatFrameMatrix(BandCount rows, LineWidth columns) : base(rows.Value, columns.Value)
        {
        }

        public FloatFrameMatrix(BandCount rows, LineWidth columns, float[] buffer, Interleave interleave, bool flip) : base(rows.Value, columns.Value)
        {
            int i = 0;
            switch (interleave)
            {
                case Interleave.Bil:
                    if (flip)
                    {
                        for (var r = 0; r < rows.Value; r++)
                            for (var c = 0; c < columns.Value; c++)
                                Put(r, columns.Value - c - 1, buffer[i++]);
                    }
                    else
                    {
                        // Each call of this lambda fills rows start to end - 1 and computes the
                        // buffer index as r * columns + c. Calls therefore do not depend on a
                        // shared counter, as the i++ branches do. Execute is given the row count.
                        var runner = new RtThreader((bool cancelRequested, int start, int end) =>
                            {
                                for (var r = start; r < end; r++)
                                {
                                    var rLen = r * columns.Value;
                                    for (var c = 0; c < columns.Value; c++)
                                        Put(r, c,
                                            buffer[rLen + c]);
                                }
                            }
                        );
                        runner.Execute(rows.Value);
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
                        for (var c = 0; c < columns.Value; c++)
                            for (var r = 0; r < rows.Value; r++)
                                Put(r, c, buffer[i++]);
                    }

                    break;
            }
        }
    }
}
