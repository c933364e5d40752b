/*
 * Holds a frame of 32-bit float pixels in one row-major array and provides the operations on it.
 * Rows are bands and columns are pixels. Camera lines come in through CopyFromBuffer, which can
 * swap byte order and reorder interleaved data. Pixels go out through index-map gathers and byte
 * copies. For multi-camera output, frames of the same width are concatenated as raw bytes. Frames
 * of a different width are first resampled row by row to MultiCameraImageWidth, through a scratch
 * buffer that each row reuses, and then stacked.
 */
using MathNet.Numerics;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using System;
using System.Linq;

namespace Jallavia.Breeze.Api.Frames
{
    public class FloatFrame : RawFrame
    {
        public readonly float[] OrigLine;
        private readonly float[]? _multiCameraBuffer;

        /// <summary>
        /// The scratch buffer is allocated only when a multi-camera width is given. A frame built
        /// with width 0 can't resample in ScaleFrameData.
        /// </summary>
        public FloatFrame(BandCount rows, LineWidth lineWidth, BandNames bandNames, int multiCameraImageWidth = 0) : base(rows, lineWidth, bandNames)
        {
            OrigLine = new float[rows.Value * lineWidth.Value];
            MultiCameraImageWidth = multiCameraImageWidth;
            if (MultiCameraImageWidth != 0)
            {
                _multiCameraBuffer = new float[rows.Value * MultiCameraImageWidth];
            }
        }

        public FloatFrame(int rows, int columns) : this(new BandCount(rows), new LineWidth(columns), BandNames.FromIndex(rows))
        {
        }

        public static FloatFrame CreateWithValue(int rows, int columns, float value)
        {
            var frame = new FloatFrame(rows, columns);
            Array.Fill(frame.OrigLine, value);
            return frame;
        }

        /// <summary>
        /// A new frame holding 1 / value of every pixel; zeros give infinity.
        /// </summary>
        public FloatFrame Inverse()
        {
            // The result gets a fresh PixelLine and a MultiCameraImageWidth of 0, so this frame's
            // timestamps don't carry over.
            var frame = new FloatFrame(Rows, Columns, BandNames);
            for (int i = 0; i < OrigLine.Length; i++)
            {
                frame.OrigLine[i] = 1f / OrigLine[i];
            }
            return frame;
        }

        public override DataSize DataType { get { return DataSize.UINT32; } }
        public override Array OrigArray { get { return OrigLine; } }

        public override void CopyFromBuffer(PixelLineWithTimestamp pixelLine, Interleave interleave, ByteOrder dataOrder = ByteOrder.LITTLE_ENDIAN)
        {
            // Timestamps are taken from the line before the pixel bytes are parsed.
            PixelLine.CopyFromAndParseTimeStamps(pixelLine);

            DataBuffer buffer = pixelLine.PixelData;
            int bufferPointer = 0;

            // The swap happens in place, in the caller's buffer, four bytes at a time. The bytes
            // stay reversed after the call returns.
            if (dataOrder == ByteOrder.BIG_ENDIAN) //Needs reversal of bytes when read
            {
                Reverse(buffer.Data, buffer.DataStart, buffer.DataSize);
            }

            switch (interleave)
            {
                case Interleave.BIL:
                    // BIL data already matches the row-major layout, so it is copied straight in.
                    CopyDataFromBufferIntoLine(buffer, OrigLine);
                    break;
                case Interleave.Bip:
                case Interleave.BSQ:
                    // The incoming values are laid out with rows varying fastest. Value k goes to
                    // row k % Rows and column k / Rows. For example, with 3 rows, value 4 lands at
                    // (1, 1).
                    float[] bufferData = new float[Rows.Value * Columns.Value];
                    CopyDataFromBufferIntoLine(buffer, bufferData);
                    for (int c = 0; c < Columns.Value; c++) //Column
                    {
                        for (int w = 0; w < Rows.Value; w++) //Row
                        {
                            this[w, c] = bufferData[bufferPointer];
                            bufferPointer++;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// DataSize is a byte count. Subclasses can override this to convert other pixel formats
        /// into floats.
        /// </summary>
        protected virtual void CopyDataFromBufferIntoLine(DataBuffer buffer, float[] line)
        {
            Buffer.BlockCopy(buffer.Data, buffer.DataStart, line, 0, buffer.DataSize);
        }

        public override unsafe void FlipPixels()
        {
            // Each row is mirrored in place. With an odd width the middle pixel is untouched. For
            // example, with 5 columns, pixels 0↔4 and 1↔3 swap and pixel 2 stays put.
            int halfColumns = Columns.Value / 2;

            int indexLeft = 0;
            int indexRight = Columns.Value - 1;

            for (int r = 0; r < Rows.Value; r++)
            {
                int indexLeft2 = indexLeft;
                int indexRight2 = indexRight;
                for (int c = 0; c < halfColumns; c++)
                {
                    float temp = OrigLine[indexRight2];
                    OrigLine[indexRight2--] = OrigLine[indexLeft2];
                    OrigLine[indexLeft2++] = temp;
                }

                indexLeft += Columns.Value;
                indexRight += Columns.Value;
            }
        }

        /// <summary>
        /// Fills band row w from Columns consecutive buffer values, starting at index.
        /// </summary>
        public void CopyFromBufferBsq(float[] buffer, int w, int index)
        {
            for (int p = 0; p < Columns.Value; p++)
            {
                this[w, p] = buffer[index++];
            }
        }

        public sealed override float this[int w, int p]
        {
            // Row-major addressing. With 640 columns, (2, 5) maps to 2 * 640 + 5 = 1285.
            get { return OrigLine[w * Columns.Value + p]; }
            set { OrigLine[w * Columns.Value + p] = value; }
        }

        public sealed override float this[int i]
        {
            get { return OrigLine[i]; }
            set { OrigLine[i] = value; }
        }

        public override void CopyFrameBlock(FloatMatrix matrix, int[] blockIndexMap)
        {
            Copy(this.OrigLine, matrix.Data, blockIndexMap);
        }

        /// <summary>
        /// Gathers the values so that to[i] = from[index[i]]. Pointer access isn't bounds-checked,
        /// so every index must lie within from, and to must hold at least index.Length values. All
        /// three arrays must be non-empty, because their first elements are pinned.
        /// </summary>
        public static unsafe void Copy(float[] from, float[] to, int[] index)
        {
            fixed (float* ptrFrom = &(from[0]), ptrTo = &(to[0]))
            fixed (int* ptrIndex = &(index[0]))
            {
                float* fp = ptrTo;
                int* ip = ptrIndex;

                for (int i = 0; i < index.Length; i++)
                {
                    *(fp) = *(ptrFrom + *(ip));
                    fp++;
                    ip++;
                }
            }
        }

        public static FloatFrame From(float[] data, int frameNumber = 1)
        {
            // Builds a single-column frame with one band row per input value.
            FloatFrame frame = new FloatFrame(new BandCount(data.Length), new LineWidth(1), BandNames.FromIndex(data.Length));
            frame.PixelLine = new PixelLineWithTimestamp(frameNumber);

            for (int i = 0; i < data.Length; i++)
            {
                frame[i, 0] = data[i];
            }
            return frame;
        }

        public override void CombineIntoFrame(in RawFrame[] frames, in byte[] destinationArray, int destinationColumns, RawFrame.CombinationStrategy strategy)
        {
            // When every frame has this frame's width, the bytes are concatenated as they are.
            // Otherwise each frame is resampled to MultiCameraImageWidth first.
            if (frames.All(f => f.Columns.Value == this.Columns.Value))
            {
                base.CombineIntoFrame(frames, destinationArray, destinationColumns, strategy);
            }
            else
            {
                this.ScaleMerge(frames, destinationArray, strategy);
            }
        }

        public override void ScaleFrameData(in byte[] destinationArray, CombinationStrategy strategy, int destinationArrayOffset)
        {
            // totalWidth is the byte length of one output row (4 bytes per float).
            var totalWidth = MultiCameraImageWidth * 4;
            // Source pixels are advanced per output pixel. With 8 columns and width 4, the
            // increment is 2 and columns 0, 2, 4 and 6 are sampled. With 4 columns and width 8, it
            // is 0.5 and each column repeats twice.
            float increment = (float)Columns.Value / (float)MultiCameraImageWidth;
            var unscaled = MathF.Abs(increment - 1) < 0.0001f;
            var max = OrigLine.Length - 1;

            for (int r = 0; r < Rows.Value; r++)
            {
                if (unscaled)
                {
                    // An increment within 0.0001 of 1 means the widths match, so each row is
                    // copied without resampling.
                    Buffer.BlockCopy(OrigLine, r * totalWidth, destinationArray, r * totalWidth + destinationArrayOffset, totalWidth);
                }
                else
                {
                    int p = 0;
                    for (float i = 0; i < Columns.Value; i += increment)
                    {
                        int pixel = r * Columns.Value + (int)(i);
                        // ScaleDown averages each sampled pixel with its right neighbour; the
                        // column check keeps the last pixel of a row from reading into the next row.
                        if (strategy == CombinationStrategy.ScaleDown && pixel < max && (int)(i) < Columns.Value - 1)
                        {
                            _multiCameraBuffer[p++] = (float)((OrigLine[pixel] + OrigLine[pixel + 1]) * 0.5);
                        }
                        else
                        {
                            _multiCameraBuffer[p++] = OrigLine[pixel];
                        }
                    }
                    // Each row is written as soon as it is resampled, because the scratch buffer
                    // is overwritten for the next row.
                    Buffer.BlockCopy(_multiCameraBuffer, 0, destinationArray, r * totalWidth + destinationArrayOffset, totalWidth);
                }
            }
        }

        private void ScaleMerge(in RawFrame[] frames, in byte[] destinationArray, CombinationStrategy combinationStrategy, int offsetPixelsLeft = 0)
        {
            // This frame fills the start of the destination. Each other frame follows it,
            // advancing by Rows × 4 × MultiCameraImageWidth bytes, so the frames stack vertically.
            var offset = Rows.Value * 4 * MultiCameraImageWidth;
            this.ScaleFrameData(destinationArray, combinationStrategy, 0);

            foreach (var frame in frames)
            {
                frame.ScaleFrameData(destinationArray, combinationStrategy, offset);
                offset += frame.Rows.Value * 4 * MultiCameraImageWidth;
            }
        }

        public static FloatFrame From(RawFrame rawFrame)
        {
            // Copies through the indexers, so any RawFrame subtype is converted pixel by pixel to
            // float.
            var frame = new FloatFrame(rawFrame.Rows, rawFrame.Columns, rawFrame.BandNames);
            for (var w = 0; w < rawFrame.Columns.Value; w++)
                for (var p = 0; p < rawFrame.Rows.Value; p++)
                    frame[p, w] = rawFrame[p, w];
            return frame;
        }

        public static FloatFrame From(FloatMatrix floatMatrix)
        {   //Copy is done band by band due to matrix structure
            var frame = new FloatFrame(new BandCount(floatMatrix.Rows), new LineWidth(floatMatrix.Columns), null);

            int p = 0; //Traverse data in array order
            // Column by column, with rows inner, matrix data of Rows 2 × Columns 3 maps as
            // Data[0]→(0,0), Data[1]→(1,0) and Data[2]→(0,1).
            for (int l = 0; l < frame.Columns.Value; l++)
            {
                for (int w = 0; w < frame.Rows.Value; w++)
                {
                    frame[w, l] = floatMatrix.Data[p++];
                }
            }
            return frame;
        }

        public static void Reverse(byte[] array, int index, int length)
        {
            // length should be a multiple of 4, because each step reverses a whole 4-byte group.
            for (int i = index + length, j = index; j < i; j += 4)
            {   // Swap bytes in each 32 bit pixel unit
                Array.Reverse(array, j, 4);
            }
        }
    }
}
