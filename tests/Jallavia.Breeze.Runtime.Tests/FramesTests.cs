/*
 * Checks the frame types of the real-time pipeline. A raw camera frame is decoded from bytes in
 * several sample sizes, layouts and byte orders, copied block by block into an RtFrame and read
 * back three ways. Other tests cover raw data that starts after metadata, reuse of frames through
 * pools and through frame stacks held by several lists, and FloatMatrix arithmetic on column-major
 * data. Test values encode their band and pixel, so any misplaced sample fails an equality check.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.Tests;

public class FramesTests
{
    private const int Bands = 3;
    private const int Width = 7;

    /// <summary>
    /// Tens give the band and units the pixel plus one, e.g. band 2, pixel 6 is 27; the largest
    /// value, 27, still fits in a byte.
    /// </summary>
    private static float Value(int band, int pixel) => 10 * band + pixel + 1;

    /// <summary>
    /// The bytes a camera sends: band rows one after another, or the bands of each pixel together.
    /// </summary>
    private static byte[] CameraLine(DataSize dataSize, bool pixelsTogether, bool bigEndian)
    {
        var bytes = new List<byte>();
        for (int i = 0; i < Bands * Width; i++)
        {
            // Pixel-together order takes band i % Bands of pixel i / Bands; otherwise whole band
            // rows follow each other, band i / Width, pixel i % Width. For i = 9 that is band 0,
            // pixel 3 in the first case and band 1, pixel 2 in the second.
            float value = pixelsTogether ? Value(i % Bands, i / Bands) : Value(i / Width, i % Width);
            // Each value is written in the frame's sample type; the default arm covers Double.
            byte[] sample = dataSize switch
            {
                DataSize.Byte => [(byte)value],
                DataSize.Short => BitConverter.GetBytes((ushort)value),
                DataSize.Float => BitConverter.GetBytes(value),
                _ => BitConverter.GetBytes((double)value),
            };
            if (bigEndian)
            {
                // Reverses each sample's bytes for the BigEndian cases; single-byte samples are
                // unchanged.
                Array.Reverse(sample);
            }
            bytes.AddRange(sample);
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// The cases pair Bip and Bsq with pixel-together bytes and Bil with band rows, across all four
    /// sample sizes.
    /// </summary>
    [Theory]
    [InlineData(DataSize.Byte, Interleave.Bsq, false, ByteOrder.LittleEndian)]
    [InlineData(DataSize.Byte, Interleave.Bip, true, ByteOrder.LittleEndian)]
    [InlineData(DataSize.Short, Interleave.Bil, false, ByteOrder.LittleEndian)]
    [InlineData(DataSize.Short, Interleave.Bsq, true, ByteOrder.LittleEndian)]
    [InlineData(DataSize.Short, Interleave.Bil, false, ByteOrder.BigEndian)]
    [InlineData(DataSize.Float, Interleave.Bil, false, ByteOrder.LittleEndian)]
    [InlineData(DataSize.Float, Interleave.Bsq, true, ByteOrder.LittleEndian)]
    [InlineData(DataSize.Float, Interleave.Bil, false, ByteOrder.BigEndian)]
    [InlineData(DataSize.Double, Interleave.Bil, false, ByteOrder.LittleEndian)]
    [InlineData(DataSize.Double, Interleave.Bsq, true, ByteOrder.LittleEndian)]
    public void CameraFrameCopiedIntoBlocksReadsBackByPixelAndBand(DataSize dataSize, Interleave interleave, bool pixelsTogether, ByteOrder byteOrder)
    {
        var bandNames = BandNames.FromIndex(Bands);
        var frame = RawHelper.CreateFrame(dataSize, new BandCount(Bands), new LineWidth(Width), bandNames);
        var line = CameraLine(dataSize, pixelsTogether, byteOrder == ByteOrder.BigEndian);
        // Decodes the camera line into the frame using the interleave and byte order of the case.
        frame.CopyFromBuffer(new PixelLineWithTimestamp(new DataBuffer(line)), interleave, byteOrder);

        // Splits the 7 pixels into 3 blocks; offsets 0, 3 and 5 give blocks of 3, 2 and 2 pixels.
        var rtFrame = new RtFrame(new BandCount(Bands), new LineWidth(Width), bandNames, 3);
        Assert.Equal([0, 3, 5], rtFrame.BlockOffset);
        for (int block = 0; block < rtFrame.Blocks; block++)
        {
            // The block matrix is column-major: the bands of one pixel follow each other.
            var matrix = rtFrame.GetMatrix(block);
            var map = new int[matrix.Length];
            // Builds the source index for each matrix element with band varying fastest, matching
            // column-major order; in block 1 (offset 3), column 0, band 2 maps to 2 * 7 + 3 + 0 =
            // 17.
            for (int col = 0, i = 0; col < matrix.Columns; col++)
            {
                for (int band = 0; band < Bands; band++)
                {
                    map[i++] = band * Width + rtFrame.BlockOffset[block] + col;
                }
            }
            // Copies the frame samples named by map into the block matrix in element order.
            frame.CopyFrameBlock(matrix, map);
        }

        var rowMajor = new float[Bands * Width];
        // The last argument is a byte count: 21 floats * 4 = 84 bytes.
        rtFrame.CopyToBuffer(rowMajor, 0, 0, rowMajor.Length * sizeof(float));
        for (int pixel = 0; pixel < Width; pixel++)
        {
            for (int band = 0; band < Bands; band++)
            {
                // Each sample is read three ways: through the frame indexer, through the block and
                // index the frame records for the pixel, and from the row-major copy.
                Assert.Equal(Value(band, pixel), rtFrame[band, pixel]);
                Assert.Equal(Value(band, pixel), rtFrame.GetMatrix(rtFrame.Block[pixel])[band, rtFrame.Index[pixel]]);
                Assert.Equal(Value(band, pixel), rowMajor[band * Width + pixel]);
            }
        }
    }

    [Theory]
    [InlineData(DataSize.Byte)]
    [InlineData(DataSize.Short)]
    public void PixelsTogetherAfterMetaDataAreReadFromWhereTheDataStarts(DataSize dataSize)
    {
        var frame = RawHelper.CreateFrame(dataSize, new BandCount(Bands), new LineWidth(Width), BandNames.FromIndex(Bands));
        // Four filler bytes stand in front of the samples; DataStart = 4 makes the copy skip them.
        byte[] line = [9, 9, 9, 9, .. CameraLine(dataSize, true, false)];
        frame.CopyFromBuffer(new PixelLineWithTimestamp(new DataBuffer(line) { DataStart = 4 }), Interleave.Bip, ByteOrder.LittleEndian);

        Assert.Equal(Value(0, 0), frame[0, 0]);
        // The first and last samples land in place, so the whole line was read from the data
        // start.
        Assert.Equal(Value(Bands - 1, Width - 1), frame[Bands - 1, Width - 1]);
    }

    [Fact]
    public void PoolHandsReleasedFramesOutAgainUpToItsSize()
    {
        var pool = new RtFramePool(new BandCount(Bands), new LineWidth(Width), BandNames.FromIndex(Bands), 2, 1);
        // Two requests without a release give two distinct frames.
        var first = pool.Frame(0);
        var second = pool.Frame(0);
        Assert.NotSame(first, second);
        first.ReleaseIntoPool();
        second.ReleaseIntoPool();
        // Only the first released frame is handed out again; the next request gets a frame other
        // than the second one.
        Assert.Same(first, pool.Frame(0));
        Assert.NotSame(second, pool.Frame(0));

        first.ReleaseIntoPool();
        // Optimizing to band indices 2 and 0 replaces the pooled frames: later frames have 2 rows
        // named "3" and "1", and the frame released before the call is not reused.
        pool.Optimize([2, 0]);
        var optimized = pool.Frame(0);
        Assert.NotSame(first, optimized);
        Assert.Equal(2, optimized.Rows.Value);
        Assert.Equal(["3", "1"], optimized.BandNames);

        var fixedPool = new RtFramePoolFixed(new BandCount(Bands), new LineWidth(Width), BandNames.FromIndex(Bands), 2, 1);
        // The fixed pool keeps released frames by the index they were requested with: chunk 1
        // comes back for Frame(1) but not for Frame(0).
        var chunk1 = fixedPool.Frame(1);
        chunk1.ReleaseIntoPool();
        Assert.Same(chunk1, fixedPool.Frame(1));
        Assert.NotSame(chunk1, fixedPool.Frame(0));
    }

    [Fact]
    public void StackReleasesItsFramesOnceWhenTheLastListLetsGo()
    {
        var pool = new RtFramePool(new BandCount(Bands), new LineWidth(Width), BandNames.FromIndex(Bands), 1);
        var cameraQueue = new RtConcurrentQueue<RawFrame>(5, () => null!);
        var cameraFrame = RawHelper.CreateFrame(DataSize.Short, new BandCount(Bands), new LineWidth(Width), BandNames.FromIndex(Bands));
        // Ties the camera frame to cameraQueue; the queue count shows when the stack has really
        // been released.
        cameraFrame.ReuseQueue = cameraQueue;
        var raw = pool.Frame(0);
        var modelFrame = new RtModelFrame("a1", new BandNames("a1"), new LineWidth(Width), 1, RtModelFrame.ModelFrameType.Classification);
        var stack = new RtFrameStack(cameraFrame) { RawFrame = raw, Frame = raw };
        stack.AddModelFrame(modelFrame);
        // No reference frame is set, so ReferenceOrRawFrame falls back to the raw frame.
        Assert.Same(raw, stack.ReferenceOrRawFrame);
        Assert.Same(modelFrame, stack.ModelFrame("a1"));
        // Model frames are looked up by name; an unknown name gives null.
        Assert.Null(stack.ModelFrame("b2"));

        // Held by two overlapping buffers: clearing the first lets go without releasing.
        var buffer = new RtFrameStackList(2);
        var nextBuffer = new RtFrameStackList();
        buffer.Add(stack);
        nextBuffer.Add(stack);
        // Clearing one list empties it but leaves the stack intact, because the other list still
        // holds it.
        buffer.Clear();
        Assert.Equal(0, buffer.Count);
        Assert.Same(raw, stack.RawFrame);
        Assert.Equal(0, cameraQueue.Count);

        // The last holder's release drops the raw and model frames, queues the camera frame and
        // returns the raw frame to the pool.
        nextBuffer[0].UnlockAndReleaseIfNoUsage();
        Assert.Null(stack.RawFrame);
        Assert.False(stack.HasModelFrames);
        Assert.Equal(1, cameraQueue.Count);
        // The pool hands the released raw frame out once; the request after that gets a new frame.
        Assert.Same(raw, pool.Frame(0));
        Assert.NotSame(raw, pool.Frame(0));
    }

    [Fact]
    public void MatrixOperationsWorkOnRowsOfTheColumnMajorData()
    {
        // 2 rows by 3 columns stored column-major, so linear index i is row i % 2, column i / 2;
        // filling with i + 1 gives columns (1,2), (3,4), (5,6).
        var matrix = new FloatMatrix(2, 3);
        for (int i = 0; i < matrix.Length; i++)
        {
            matrix[i] = i + 1;
        }
        // Index 1 is row 1, column 0, and Get(0, 1) reads index 2.
        Assert.Equal(2f, matrix[1, 0]);
        Assert.Equal(3f, matrix.Get(0, 1));

        // Multiplies row r by vector entry r in place: row 1 (2, 4, 6) becomes (20, 40, 60).
        matrix.MuliColumnVector(new FloatMatrix([1f, 10f]));
        Assert.Equal([1f, 20f, 3f, 40f, 5f, 60f], matrix.Data);
        // Dividing by the same vector gives back 1 to 6.
        Assert.Equal([1f, 2f, 3f, 4f, 5f, 6f], matrix.DivColumnVector(new FloatMatrix([1f, 10f])).Data);

        var product = new FloatMatrix(1, 3);
        // A 1x2 row of ones times the 2x3 matrix sums each column: 1+20, 3+40, 5+60.
        new FloatMatrix(new[] { 1f, 1f }).Transpose().Mmuli(matrix, product);
        Assert.Equal([21f, 43f, 65f], product.Data);

        // Averages with a zero matrix element-wise, and the result holds only row 1: (20+0)/2,
        // (40+0)/2, (60+0)/2 give 10, 20, 30.
        var average = AverageFloatMatrix.CreateCheckArray([matrix, new FloatMatrix(2, 3)], [1], "dark");
        Assert.Equal([10f, 20f, 30f], average.Data);
        // The mean of 10, 20 and 30 is 20.
        Assert.Equal(20f, average.RowMeans()[0]);
        // Matrices of different shape, 2x3 and 3x2, are rejected with an exception.
        Assert.Throws<Exception>(() => AverageFloatMatrix.CreateCheckArray([matrix, new FloatMatrix(3, 2)], null, "dark"));
    }
}
