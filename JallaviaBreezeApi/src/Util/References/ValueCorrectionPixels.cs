using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.Util.References;

/// <summary>
/// The defective pixels of the frames a workflow processes, per block as (band row, pixel column)
/// of the block's matrix, with each band row's neighbouring rows that replace them.
/// </summary>
public class ValueCorrectionPixels
{
    private ValueCorrectionBlockInfo[] _blocks = [];
    private int[]? _incIdxArray;

    public ValueCorrectionPixels(RtFrame frame, bool applyValueCorrection)
    {
        ApplyValueCorrection = applyValueCorrection;
        Initiate(frame, null);
    }

    public bool ApplyValueCorrection { get; }

    /// <summary>
    /// For each band row of the processed frame, the rows next to it.
    /// </summary>
    public int[][] Neighbours { get; private set; } = [];

    /// <summary>
    /// Sizes the lists to the frame, whose rows are the bands of incIdxArray (all bands when
    /// null); the pixels found so far are dropped.
    /// </summary>
    public void Initiate(RtFrame frame, int[]? incIdxArray)
    {
        _incIdxArray = incIdxArray;
        _blocks = Enumerable.Range(0, frame.Blocks).Select(_ => new ValueCorrectionBlockInfo()).ToArray();
        int rows = frame.Rows.Value;
        Neighbours = Enumerable.Range(0, rows).Select(r => new[] { r - 1, r + 1 }.Where(n => n >= 0 && n < rows).ToArray()).ToArray();
    }

    /// <summary>
    /// Takes the pixels marked 1 in a mask over all bands (split into the same blocks) as the
    /// defective ones, in place of those found before.
    /// </summary>
    public void AddFromFrame(RtFrame mask)
    {
        for (int block = 0; block < _blocks.Length && block < mask.Blocks; block++)
        {
            var matrix = mask.GetMatrix(block);
            var info = _blocks[block];
            info.Clear();
            for (int row = 0; row < Neighbours.Length; row++)
            {
                int band = _incIdxArray?[row] ?? row;
                for (int column = 0; band < matrix.Rows && column < matrix.Columns; column++)
                {
                    if (matrix[band, column] >= 1)
                    {
                        info.Add(row, column);
                    }
                }
            }
        }
    }

    public ValueCorrectionBlockInfo Block(int block) => _blocks[block];

    public class ValueCorrectionBlockInfo
    {
        /// <summary>
        /// The pixels as {row, column}.
        /// </summary>
        public List<int[]> Point { get; } = new();

        /// <summary>
        /// The first ResetIndex points are set to zero before any is replaced, so that they do
        /// not count as neighbours.
        /// </summary>
        public int ResetIndex { get; private set; }

        /// <summary>
        /// The first Index points are replaced by their neighbours.
        /// </summary>
        public int Index { get; private set; }

        internal void Add(int row, int column)
        {
            Point.Add([row, column]);
            Reset();
        }

        internal void Clear()
        {
            Point.Clear();
            Reset();
        }

        /// <summary>
        /// Before each frame: all the defective pixels are corrected again.
        /// </summary>
        public void Reset()
        {
            ResetIndex = Point.Count;
            Index = Point.Count;
        }
    }
}
