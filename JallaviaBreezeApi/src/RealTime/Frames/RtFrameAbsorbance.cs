using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// An absorbance frame kept in a pool, which can give its data back as reflectance.
/// </summary>
public class RtFrameAbsorbance : RtFrame
{
    private readonly AbsorbanceToReflectance _toReflectance;

    public RtFrameAbsorbance(BandCount rows, LineWidth columns, BandNames bandNames, int blocks, RtFramePool pool,
        AbsorbanceToReflectance toReflectance) : base(rows, columns, bandNames, blocks)
    {
        _toReflectance = toReflectance;
    }

    /// <summary>
    /// The reflectance of one block, as a new matrix; the frame keeps its absorbance.
    /// </summary>
    public FloatMatrix GetReflectanceMatrix(int block)
    {
        var matrix = new FloatMatrix(GetMatrix(block).Rows, GetMatrix(block).Columns);
        matrix.CopyFrom(GetMatrix(block));
        _toReflectance.Apply(matrix, block);
        return matrix;
    }
}
