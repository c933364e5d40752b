namespace Jallavia.Breeze.Api.RealTime.Segmentation;

using Entry.Samples;
using static Entry.Samples.SamplePool;
using Frames;
using Util;
using Util.Image;

/// <summary>
/// Manages a matrix used for segmentation operations with optional padding.
/// </summary>
public class SegmentationMatrix : IDisposable
{
    /// <summary>
    /// The number of rows including padding.
    /// </summary>
    public int RowsPadding;

    /// <summary>
    /// The number of columns including padding.
    /// </summary>
    public int ColumnsPadding;

    public int[][] Data;
    public int[][] IdMatrix;
    public RtPixelCube[][] PixelMatrix;

    private readonly int cameraId;
    private readonly string id;

    /// <summary>
    /// The padding around the matrix.
    /// </summary>
    public int Padding;

    /// <summary>
    /// The number of rows in the matrix.
    /// </summary>
    public int Rows;

    /// <summary>
    /// The number of columns in the matrix.
    /// </summary>
    public int Columns;

    /// <summary>
    /// Initializes a new instance of the <see cref="SegmentationMatrix"/> class.
    /// </summary>
    /// <param name="cameraId">The ID of the associated camera.</param>
    /// <param name="segId">The ID of the segmentation.</param>
    /// <param name="maxRows">The maximum number of rows.</param>
    /// <param name="maxColumns">The maximum number of columns.</param>
    /// <param name="padding">The padding around the matrix.</param>
    public SegmentationMatrix(int cameraId, string segId, int maxRows, int maxColumns, int padding = 1)
    {
        this.cameraId = cameraId;
        id = segId;
        Padding = padding;
        SetSize(maxRows, maxColumns);
    }

    /// <summary>
    /// Sets the size of the matrix and initializes the data and ID matrices.
    /// </summary>
    private void SetSize(int rows, int columns)
    {
        Rows = rows;
        Columns = columns;
        RowsPadding = rows + Padding * 2;
        ColumnsPadding = columns + Padding * 2;

        // Storage only grows: a smaller size reuses the larger arrays, so loops must use the
        // padded counts rather than the array lengths.
        if (Data == null || RowsPadding > Data.Length || ColumnsPadding > Data[0].Length)
        {
            Data = RectangularArrays.ReturnRectangularIntArray(RowsPadding, ColumnsPadding);
            IdMatrix = RectangularArrays.ReturnRectangularIntArray(RowsPadding, ColumnsPadding);

            // PixelMatrix is unpadded, e.g. 4 by 5 gives 20 cubes while Data is 6 by 7 with
            // padding 1.
            var pixelSize = rows * columns;

            if (pixelSize == 0)
            {
                PixelMatrix = [];
                return;
            }

            // Asks the runtime to suspend collection while the cube buffer is filled; failure, an
            // oversized request or a region already started by another thread only means the GC
            // may run, so the result is merely remembered.
            bool noGc;
            try
            {
                noGc = GC.TryStartNoGCRegion((long)pixelSize *
                                             System.Runtime.InteropServices.Marshal
                                                 .SizeOf<RtPixelCube>());
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException or InvalidOperationException)
            {
                noGc = false;
            }
            try
            {
                var pixelCubeBuffer = new RtPixelCube[pixelSize];

                PixelMatrix = new RtPixelCube[rows][];
                for (var y = 0; y < rows; y++)
                {
                    PixelMatrix[y] = new RtPixelCube[columns];
                }

                for (var i = 0; i < pixelSize; i++)
                {
                    // The buffer is row-major, so index i maps to x = i % columns and y = i /
                    // columns; with 5 columns, i = 7 gives (2, 1).
                    pixelCubeBuffer[i] = new RtPixelCube(i % columns, i / columns, 1);
                }

                Parallel.For(0, rows, y =>
                {
                    for (var x = 0; x < columns; x++)
                    {
                        PixelMatrix[y][x] = pixelCubeBuffer[y * columns + x];
                    }
                });
            }
            finally
            {
                // Ending the region is only valid while it is still active; a collection inside
                // the region can leave it early.
                if (noGc && System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.NoGCRegion)
                {
                    GC.EndNoGCRegion();
                }
            }
        }
    }


    /// <summary>
    /// Resizes the matrix and clears the data.
    /// </summary>
    public void Resize(int rows, int columns)
    {
        SetSize(rows, columns);
        Clear();
    }

    /// <summary>
    /// Gets the identified object pool associated with the matrix.
    /// </summary>
    public IdentifiedObjectPool GetPool()
    {
        return SamplePool.Instance(cameraId).Get(id);
    }

    /// <summary>
    /// Clears the data and ID matrices.
    /// </summary>
    public void Clear()
    {
        for (var y = 0; y < RowsPadding; y++)
        {
            Array.Clear(Data[y], 0, ColumnsPadding);
            Array.Clear(IdMatrix[y], 0, ColumnsPadding);
        }
    }

    /// <summary>
    /// Creates a new <see cref="SegmentationMatrix"/> instance from the provided data.
    /// </summary>
    /// <param name="data">The input data matrix.</param>
    /// <param name="segId">The segmentation ID.</param>
    /// <param name="padding">The padding around the matrix.</param>
    /// <returns>A new instance of <see cref="SegmentationMatrix"/>.</returns>
    public static SegmentationMatrix CreateFromData(int[][] data, string segId = "", int padding = 1)
    {
        ArgumentNullException.ThrowIfNull(data);

        var rows = data.Length;
        // Columns are taken from the first row only; longer rows later would overrun the
        // destination row.
        var columns = data[0].Length;

        var segmentationMatrix = new SegmentationMatrix(0, segId, rows, columns, padding);

        for (var y = 0; y < rows; y++)
        {
            var srcRow = data[y];
            var destRow = segmentationMatrix.Data[y + padding];

            // BlockCopy offsets are in bytes, hence the sizeof(int) factors.
            Buffer.BlockCopy(srcRow, 0, destRow, padding * sizeof(int), srcRow.Length * sizeof(int));
        }

        return segmentationMatrix;
    }

    /// <summary>
    /// Prints the data matrix to the console.
    /// </summary>
    public void PrintMatrix()
    {
        for (var y = 0; y < RowsPadding; y++)
        {
            for (var x = 0; x < ColumnsPadding; x++)
            {
                Console.Write(RtDataFormat.ToString(Data[y][x], 4));
            }

            Console.WriteLine("");
        }

        Console.WriteLine("");
    }

    /// <summary>
    /// Smooths the data matrix by applying a threshold-based filter.
    /// </summary>
    /// <param name="size">The size of the smoothing window.</param>
    public void Smooth(int size)
    {
        if (size <= 0)
        {
            return;
        }

        // The window reaches size cells beyond the centre, so the scan also keeps clear of the
        // padding border.
        var padding = size + Padding;

        var maxRow = RowsPadding - padding;
        var maxCol = ColumnsPadding - padding;
        // Marked when more than half the window is set; size 1 gives a 3 by 3 window, threshold 4,
        // so at least 5 set cells.
        var threshold = (size * 2 + 1) * (size * 2 + 1) / 2;

        for (var y = padding; y < maxRow; y++)
        {
            var idRow = IdMatrix[y];
            for (var x = padding; x < maxCol; x++)
            {
                var count = 0;
                var isAboveThreshold = false;

                // Loop through the window
                for (var dy = -size; dy <= size && !isAboveThreshold; dy++)
                {
                    var dataRow = Data[y + dy];
                    for (var dx = -size; dx <= size; dx++)
                    {
                        if (dataRow[x + dx] > 0)
                        {
                            count++;
                            if (count > threshold)
                            {
                                isAboveThreshold = true;
                                break;
                            }
                        }
                    }
                }

                if (isAboveThreshold)
                {
                    idRow[x] = 1;
                }
            }
        }

        // Swap the smoothed and original data
        var tmp = IdMatrix;
        // After the swap Data holds the smoothed marks and the old marks are cleared so IdMatrix
        // starts empty for later use.
        IdMatrix = Data;
        Data = tmp;

        // Clear the ID matrix
        ClearIdMatrix();
    }

    // Helper to clear the ID matrix
    private void ClearIdMatrix()
    {
        for (var y = 0; y < RowsPadding; y++)
        {
            Array.Clear(IdMatrix[y], 0, ColumnsPadding);
        }
    }

    /// <summary>
    /// Checks if data points are inside another segmentation matrix and clears outside values.
    /// </summary>
    public void CheckInside(SegmentationMatrix segmentationMatrix, int xMin, int yMin)
    {
        int[][] segData = segmentationMatrix.Data;
        Parallel.For(0, RowsPadding, y =>
        {
            int[] dataRow = Data[y];
            var segY = y + yMin;

            // Handle out-of-bounds row
            if (segY < 0 || segY >= segData.Length)
            {
                Array.Clear(dataRow, 0, ColumnsPadding);
                return;
            }

            var segRow = segData[segY];
            // For xMin = -2, the first two columns have no parent cell and are cleared.
            var startX = Math.Max(0, -xMin);
            // Caps the middle region at the parent row's end, so a shorter parent row clears the
            // rest on the right.
            var endX = Math.Min(ColumnsPadding, segRow.Length - xMin);

            // Left out-of-bounds
            if (startX > 0)
            {
                Array.Clear(dataRow, 0, startX);
            }

            // Middle region
            for (int x = startX; x < endX; x++)
            {
                if (segRow[x + xMin] == 0)
                {
                    dataRow[x] = 0;
                }
            }

            // Right out-of-bounds
            var rightLength = ColumnsPadding - endX;
            if (rightLength > 0)
            {
                Array.Clear(dataRow, endX, rightLength);
            }
        });
    }

    /// <summary>
    /// Cleans up the data, ID, and pixel matrices.
    /// </summary>
    public void CleanUp()
    {
        // The matrix cannot be used after this; Resize or Clear would then throw.
        Data = null;
        IdMatrix = null;
        CleanUpPixelMatrix();
    }

    private void CleanUpPixelMatrix()
    {
        if (PixelMatrix != null)
        {
            foreach (var row in PixelMatrix)
            {
                if (row != null)
                {
                    Array.Clear(row, 0, row.Length);
                }
            }

            Array.Clear(PixelMatrix, 0, PixelMatrix.Length); // Clear top-level array references
            PixelMatrix = null;
        }
    }

    #region IDisposable Support

    private bool _disposed;

    /// <summary>
    /// Releases the resources used by this instance.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                CleanUp();
            }

            _disposed = true;
        }
    }

    #endregion
}
