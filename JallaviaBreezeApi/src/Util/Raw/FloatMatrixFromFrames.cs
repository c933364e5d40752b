/*
 * Creates a float matrix with a frame's row and column counts and fills it with that frame's data.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.Util.Raw;

public class FloatMatrixFromFrames : FloatMatrix
{
    public FloatMatrixFromFrames(Frame frame) : base(frame.Rows.Value, frame.Columns.Value)
    {
        frame.CopyTo(this);
    }
}
