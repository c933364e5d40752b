using System.Buffers;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// Float frame split along the line into blocks that are worked on in parallel. Each block is a
/// bands x block-columns matrix; Block[p] and Index[p] tell which block holds pixel p and at
/// which column of it.
/// </summary>
public class RtFrame : Frame
{
    private readonly BlockLayout _layout;

    public RtFrame(BandCount rows, LineWidth columns, BandNames bandNames, int blocks) : base(rows, columns, bandNames)
    {
        _layout = new BlockLayout(columns, blocks);
        FloatMatrix = new FloatMatrix[blocks];
        Block = new int[columns.Value];
        Index = new int[columns.Value];
        for (int b = 0; b < blocks; b++)
        {
            int offset = _layout.GetColumnOffsetFor(b).Index;
            int count = _layout.GetColumnCountFor(b);
            FloatMatrix[b] = new FloatMatrix(rows.Value, count);
            for (int c = 0; c < count; c++)
            {
                Block[offset + c] = b;
                Index[offset + c] = c;
            }
        }
    }

    /// <summary>
    /// Copies a bands x pixels matrix.
    /// </summary>
    public RtFrame(FloatMatrix matrix, int blocks)
        : this(new BandCount(matrix.Rows), new LineWidth(matrix.Columns), BandNames.FromIndex(matrix.Rows), blocks)
    {
        for (int w = 0; w < matrix.Rows; w++)
        {
            for (int p = 0; p < matrix.Columns; p++)
            {
                this[w, p] = matrix[w, p];
            }
        }
    }

    public RtFrame(FloatFrame frame, int blocks) : this(frame.Rows, frame.Columns, frame.BandNames, blocks)
    {
        for (int w = 0; w < Rows.Value; w++)
        {
            for (int p = 0; p < Columns.Value; p++)
            {
                this[w, p] = frame[w, p];
            }
        }
    }

    public FloatMatrix[] FloatMatrix { get; }

    public int[] Block { get; }

    public int[] Index { get; }

    public int Blocks => FloatMatrix.Length;

    public int[] BlockOffset => _layout.Offsets;

    public int MaxBlockColumns => _layout.MaxColumns;

    /// <summary>
    /// The pool the frame goes back to on ReleaseIntoPool; null for frames that are not pooled.
    /// </summary>
    public RtConcurrentQueue<RtFrame>? ReuseQueue { get; set; }

    public override DataSize DataType => DataSize.Float;

    public FloatMatrix GetMatrix(int block) => FloatMatrix[block];

    public BlockLayout GetBlockLayout() => _layout;

    public void ReleaseIntoPool() => ReuseQueue?.Add(this);

    public override float this[int w, int p]
    {
        get => FloatMatrix[Block[p]][w, Index[p]];
        set => FloatMatrix[Block[p]][w, Index[p]] = value;
    }

    /// <summary>
    /// Row-major index, as in the raw frames: i = w * Columns + p.
    /// </summary>
    public override float this[int i]
    {
        get => this[i / Columns.Value, i % Columns.Value];
        set => this[i / Columns.Value, i % Columns.Value] = value;
    }

    /// <summary>
    /// False when every band of the pixel holds the same value.
    /// </summary>
    public bool HasVariance(int p)
    {
        float first = this[0, p];
        for (int w = 1; w < Rows.Value; w++)
        {
            if (this[w, p] != first)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Writes the frame as row-major floats, the layout of the raw frames; offsets and count are
    /// in bytes.
    /// </summary>
    public override void CopyToBuffer(Array dst, int srcOffset, int dstOffset, int count)
    {
        int first = srcOffset / sizeof(float);
        int length = count / sizeof(float);
        float[] values = ArrayPool<float>.Shared.Rent(length);
        for (int i = 0; i < length; i++)
        {
            values[i] = this[first + i];
        }
        Buffer.BlockCopy(values, 0, dst, dstOffset, count);
        ArrayPool<float>.Shared.Return(values);
    }

    /// <summary>
    /// Splits a line into blocks of consecutive pixels; the first Columns % Blocks blocks get one
    /// pixel more, e.g. 10 pixels in 4 blocks give 3, 3, 2 and 2.
    /// </summary>
    public sealed class BlockLayout
    {
        public BlockLayout(LineWidth columns, int blocks)
        {
            int size = columns.Value / blocks;
            int rest = columns.Value % blocks;
            Offsets = new int[blocks];
            Counts = new int[blocks];
            for (int b = 0, offset = 0; b < blocks; b++)
            {
                Offsets[b] = offset;
                Counts[b] = size + (b < rest ? 1 : 0);
                offset += Counts[b];
            }
            MaxColumns = size + (rest > 0 ? 1 : 0);
        }

        public int[] Offsets { get; }
        public int[] Counts { get; }
        public int MaxColumns { get; }

        public PixelIndex GetColumnOffsetFor(int block) => Offsets[block];

        public int GetColumnCountFor(int block) => Counts[block];
    }
}
