/*
 * Loads every frame of a raw file into memory as an array of float matrices. The constructor opens
 * the file, skips the header bytes, picks a FrameBuffer subclass from the header's data size, and
 * calls Read once per frame, so each read continues where the previous one stopped. Each
 * FrameBuffer owns one byte buffer that serves every frame, and the subclasses differ only in how
 * those bytes are wrapped into a FloatMatrix.
 */
using Jallavia.Breeze.Api.Frames.Matrix;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class FloatMatrixArrayFromRaw
    {
        public FloatMatrixArrayFromRaw(string rawFile, string hdrFile) : this(rawFile, new RawHeader(hdrFile))
        {
        }

        public FloatMatrixArrayFromRaw(string rawFile, RawHeader header)
        {
            // Counts samples, not bytes: 3 bands × 640 columns gives 1920 samples; FrameBuffer
            // multiplies by the data size to get the byte length.
            var frameSize = header.BandCount.Value * header.LineWidth.Value;

            var fs = new FileStream(rawFile, FileMode.Open, FileAccess.Read);
            // Set before any read so the first frame starts just past the header bytes.
            fs.Position = header.HeaderOffset;
            using (var channel = fs)
            {
                // One buffer is created here and reused for every frame read below.
                var frameBuffer = FrameBuffer.GetBuffer(frameSize, header.DataSize, header.BandCount, header.LineWidth, header.Interleave);
                // The array length comes from the header's frame count; a count of zero yields an
                // empty array and no reads.
                Matrix = new FloatMatrix[header.FrameCount.Value];

                //Read all
                for (int i = 0; i < header.FrameCount.Value; i++)
                    Matrix[i] = frameBuffer.Read(channel);
            }
        }

        public FloatMatrix[] Matrix { get; }

        /// <summary>
        /// Holds the frame dimensions and a byte buffer sized frameSize × dataSize; subclasses only
        /// decide how those bytes become a FloatMatrix.
        /// </summary>
        private abstract class FrameBuffer
        {
            protected readonly BandCount       Rows;
            protected readonly LineWidth       Columns;
            protected readonly Interleave      Interleave;
            protected readonly byte[]          ByteBuffer;

            public abstract FloatMatrix WrapBufferIntoFrame();

            protected FrameBuffer(int frameSize, int dataSize, BandCount rows, LineWidth columns, Interleave interleave)
            {
                Rows       = rows;
                Columns    = columns;
                Interleave = interleave;
                // dataSize is the DataSize value cast to int and acts as the byte width of one
                // sample.
                ByteBuffer = new byte[frameSize * dataSize];
            }

            /// <summary>
            /// Refills the shared ByteBuffer and then wraps it, so the matrices are built from the
            /// same byte array on every call.
            /// </summary>
            public virtual FloatMatrix Read(FileStream channel)
            {
                // A single Read can return fewer bytes than requested, so reading repeats until
                // the frame is full; an early end of file throws EndOfStreamException.
                channel.ReadExactly(ByteBuffer);

                return WrapBufferIntoFrame();
            }

            /// <summary>
            /// Maps the header's data size to a subclass; any other DataSize value throws.
            /// </summary>
            internal static FrameBuffer GetBuffer(int frameSize, DataSize dataSize, BandCount rows, LineWidth columns, Interleave interleave)
            {
                switch (dataSize)
                {
                    
                    case DataSize.Byte:
                        return new FrameByteBuffer(frameSize, (int)dataSize, rows, columns, interleave);
                    case DataSize.Short:
                        return new FrameShortBuffer(frameSize, (int)dataSize, rows, columns, interleave);
                    case DataSize.Float:
                        return new FrameFloatBuffer(frameSize, (int)dataSize, rows, columns, interleave);
                    default:
                        throw new Exception("No such frame buffer: " + dataSize);
                }
            }
        }

        private class FrameByteBuffer : FrameBuffer
        {
            public FrameByteBuffer(int frameSize, int dataSize, BandCount rows, LineWidth columns, Interleave interleave) : base(frameSize, dataSize, rows, columns, interleave)
            {
            }

            public override FloatMatrix WrapBufferIntoFrame()
            {
                return new ByteFrameMatrix(Rows, Columns, ByteBuffer, Interleave, false);
            }
        }

        private class FrameShortBuffer : FrameBuffer
        {
            public FrameShortBuffer(int frameSize, int dataSize, BandCount rows, LineWidth columns, Interleave interleave) : base(frameSize, dataSize, rows, columns, interleave)
            {
            }

            public override FloatMatrix WrapBufferIntoFrame()
            {
                return new ShortFrameMatrix(Rows, Columns, ByteBuffer, Interleave, false);
            }
        }

        private class FrameFloatBuffer : FrameBuffer
        {
            private readonly float[] _fbuffer;

            public FrameFloatBuffer(int frameSize, int dataSize, BandCount rows, LineWidth columns, Interleave interleave) : base(frameSize, dataSize, rows, columns, interleave)
            {
                // Sized in samples; BlockCopy below copies ByteBuffer.Length bytes into it, which
                // fits only when each sample is four bytes.
                _fbuffer = new float[frameSize];
            }

            public override FloatMatrix WrapBufferIntoFrame()
            {
                // Reinterprets the raw bytes as floats in the machine's byte order; no byte
                // swapping happens here.
                Buffer.BlockCopy(ByteBuffer, 0, _fbuffer, 0, ByteBuffer.Length);

                // The same _fbuffer array is passed for every frame this buffer produces.
                return new FloatFrameMatrix(Rows, Columns, _fbuffer, Interleave, false);
            }
        }
    }
}
