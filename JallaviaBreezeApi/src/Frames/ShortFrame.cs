/*
 * Holds one frame of unsigned 16-bit samples in a row-major array, indexed row * columns + column.
 * CopyFromBuffer decodes incoming pixel data by interleave and byte order. The indexers and
 * CopyFrameBlock read samples as floats, and FlipPixels mirrors rows in place. MergeParallel
 * places rows of several frames side by side. CombineIntoFrame either concatenates whole frames
 * or, when widths differ, rescales every row to MultiCameraImageWidth through ScaleFrameData.
 */
using System;
using System.Linq;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames
{
    public class ShortFrame : RawFrame
    {
        /// <summary>
        /// The frame's storage, rows * line width samples; every method here treats it as
        /// row-major.
        /// </summary>
        public readonly ushort[] OrigLine;
        private readonly ushort[] _multiCameraBuffer;

        public ShortFrame(BandCount rows, LineWidth lineWidth, BandNames bandNames, int multiCameraImageWidth = 0) : base(rows, lineWidth, bandNames)
        {
            this.OrigLine = new ushort[rows.Value * lineWidth.Value];
            this.MultiCameraImageWidth = multiCameraImageWidth;
            if (MultiCameraImageWidth != 0)
            {
                _multiCameraBuffer = new ushort[rows.Value * MultiCameraImageWidth];
            }
        }

        public override DataSize DataType => DataSize.U16;

        public override Array OrigArray => OrigLine;

        public override void CopyFromBuffer(PixelLineWithTimestamp pixelLine, Interleave interleave,
            ByteOrder dataOrder = ByteOrder.Network)
        {
            PixelLine.CopyFromAndParseTimeStamps(pixelLine);
            var pd = pixelLine.PixelData;
            if (dataOrder == ByteOrder.Network)
            {
                switch (interleave)
                {
                    case Interleave.Bil:
                        // Bil data is already row-major, so OrigLine.Length * 2 bytes are copied
                        // as they are, starting at DataStart.
                        Buffer.BlockCopy(pd.Data, pd.DataStart, OrigLine, 0, OrigLine.Length * 2);
                        break;
                    case Interleave.Bip:
                    case Interleave.Bsq:
                        // Bip and Bsq are both read column-major, low byte first. With 3 rows, row
                        // 1, column 2 sits at DataStart + 2 * (2 * 3 + 1) = DataStart + 14.
                        for (var c = 0; c < Columns.Value; c++)
                        {
                            var pos = c * Rows.Value;
                            for (var r = 0; r < Rows.Value; r++)
                            {
                                var i = pd.DataStart + 2 * (pos + r);
                                OrigLine[r * Columns.Value + c] = (ushort)((pd.Data[i + 1] << 8) | (0xFF & pd.Data[i]));
                            }
                        }

                        break;
                }
            }
            else
            {
                switch (interleave)
                {
                    case Interleave.Bil:
                        var iFirst = 0;
                        var iSecond = 0;
                        // Decodes high byte first: bytes 0x12, 0x34 give 0x1234. The loop runs
                        // over pd.DataSize bytes, one sample per two bytes.
                        while (iFirst < pd.DataSize)
                        {
                            OrigLine[iSecond] = (ushort)((pd.Data[iFirst] << 8) | (0xFF & pd.Data[iFirst + 1]));
                            iFirst += 2;
                            iSecond += 1;
                        }

                        break;
                    case Interleave.Bip:
                    case Interleave.Bsq:
                        for (var c = 0; c < Columns.Value; c++)
                        {
                            var pos = c * Rows.Value;
                            for (var r = 0; r < Rows.Value; r++)
                            {
                                var i = pd.DataStart + 2 * (pos + r);
                                OrigLine[r * Columns.Value + c] = (ushort)((pd.Data[i] << 8) | (0xFF & pd.Data[i + 1]));
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Fills row w from buffer starting at index, low byte first. It returns the index just
        /// past that row so that calls can be chained row by row; with 3 columns, index 10 returns
        /// 16.
        /// </summary>
        public int CopyFromBufferBsq(byte[] buffer, int w, int index)
        {
            for (var c = 0; c < Columns.Value; c++)
            {
                OrigLine[w * Columns.Value + c] = (ushort)((buffer[index + 1] << 8) | (0xFF & buffer[index]));
                index += 2;
            }

            return index;
        }


        /// <summary>
        /// Mirrors each row in place by swapping pixel c with pixel columns - 1 - c across the
        /// first half of the columns. With 5 columns, pairs (0, 4) and (1, 3) swap and column 2
        /// stays.
        /// </summary>
        public override void FlipPixels()
        {
            var cHalf = Columns.Value / 2;
            for (int r = 0, s = 0; r < Rows.Value; r++, s += Columns.Value)
            {
                var i2 = s + Columns.Value - 1;
                for (var c = 0; c < cHalf; c++)
                {
                    // swap pairs of pixels
                    ref var lr = ref OrigLine[i2 - c];
                    ref var ll = ref OrigLine[s + c];
                    var t = OrigLine[s + c];
                    var u = OrigLine[i2 - c];
                    lr = t;
                    ll = u;
                }
            }
        }

        /// <summary>
        /// Row w, column p maps to OrigLine[w * columns + p]. The setter converts the float to
        /// ushort, dropping the fraction.
        /// </summary>
        public sealed override float this[int w, int p]
        {
            get => OrigLine[w * Columns.Value + p];
            set => OrigLine[w * Columns.Value + p] = (ushort)value;
        }

        public sealed override float this[int i]
        {
            get => OrigLine[i];
            set => OrigLine[i] = (ushort)value;
        }

        /// <summary>
        /// Gathers samples: matrix.Data[i] becomes OrigLine[blockIndexMap[i]] for each i. Pointer
        /// access skips bounds checks, so matrix.Data must hold at least blockIndexMap.Length
        /// values, and every index must lie inside OrigLine. Taking &amp;array[0] of an empty array
        /// throws IndexOutOfRangeException.
        /// </summary>
        public sealed override unsafe void CopyFrameBlock (Util.Matrix.FloatMatrix matrix, int[] blockIndexMap)
        {
            fixed (ushort* ptrSource = &OrigLine[0])
            {
                fixed (float* ptrDestination = &matrix.Data[0])
                {
                    fixed (int* ptrIndices = &blockIndexMap[0])
                    {
                        var ptrD = ptrDestination;
                        var ptrI = ptrIndices;

                        for (var i = 0; i < blockIndexMap.Length; i++)
                        {
                            *ptrD = ptrSource[*ptrI];
                            ptrD++;
                            ptrI++;
                        }
                    }
                }   
            }
        }

        /// <summary>
        /// Each destination row holds this frame's row followed by the same row of each frame in
        /// frames, two bytes per pixel. Example: three frames of 100 columns give
        /// combinedCameraSize 300, so row 1 starts at byte 600 and its parts start at 600, 800 and
        /// 1000.
        /// </summary>
        public override void MergeParallel(in RawFrame[] frames, in byte[] destinationArray, int destinationRows)
        {
            //calculate interleaved y offset when writing
            var singleCameraSize = (Columns.Value * 2);
            //calculate interleaved x offset when writing
            var combinedCameraSize = Columns.Value + frames.Sum(f => f.Columns.Value);
            for (var i = 0; i < destinationRows; i++)
            {
                // Destination row i starts at byte 2 * i * combinedCameraSize, two bytes for each
                // pixel of the combined width.
                var interleavedRowNumber = i * 2;
                //copy single camera half to left
                CopyToBuffer(destinationArray, singleCameraSize * i, interleavedRowNumber * combinedCameraSize, singleCameraSize);
                var destinationOffset = interleavedRowNumber * combinedCameraSize + singleCameraSize;
                for (var j = 0; j < frames.Length; j++)
                {
                    //copy remaining cameras to the right
                    var frameSize = frames[j].Columns.Value * 2;
                    frames[j].CopyToBuffer(
                        destinationArray,
                        frameSize * i,
                        destinationOffset,
                        frameSize);
                    destinationOffset += frameSize;
                }
            }
        }


        /// Combines this frame with an array of frames into the <paramref name="destinationArray"/>.
        /// Handles the case of multicamera frames with different size.
        public override void CombineIntoFrame(in RawFrame[] frames, in byte[] destinationArray, int destinationColumns,
            CombinationStrategy strategy)
        {
            var allFramesSameDimension = frames.All(f => f.Columns.Value == Columns.Value);

            if (allFramesSameDimension)
            {
                // all frames are same size, copy directly to appropriate offsets
                var destinationArrayOffset = OrigLine.Length * 2;
                // Same width: this frame's bytes go first at offset 0. Each frame then follows
                // with columns * rows * (int)DataType bytes, so the output holds the frames end to
                // end. Only column counts are compared, not rows.
                CopyToBuffer(destinationArray, 0, 0, destinationArrayOffset);
                foreach (var frame in frames)
                {
                    var length = frame.Columns.Value * frame.Rows.Value * (int)frame.DataType;
                    frame.CopyToBuffer(destinationArray, 0, destinationArrayOffset, length);
                    destinationArrayOffset += length;
                }
            }
            else
            {
                // Cast throws InvalidCastException if any frame is not a ShortFrame, since
                // ScaleMerge takes ShortFrame instances.
                var frame = frames.Cast<ShortFrame>().ToArray();
                ScaleMerge(frame, destinationArray, strategy);
            }
        }

        /// <summary>
        /// This frame writes first at offset 0. Each later block starts after Rows * 2 * this
        /// frame's MultiCameraImageWidth bytes; with 10 rows and width 100, blocks start at 0, 2000
        /// and 4000.
        /// </summary>
        private void ScaleMerge(in ShortFrame[] frames, in byte[] destinationArray, CombinationStrategy combinationStrategy)
        {
            //scale and blit own Data to beginning of destinationArray
            ScaleFrameData(destinationArray, combinationStrategy,0);

            var destinationArrayOffset = Rows.Value * 2 * MultiCameraImageWidth;
            foreach (var frame in frames)
            {
                frame.ScaleFrameData(destinationArray, combinationStrategy, destinationArrayOffset);
                destinationArrayOffset += frame.Rows.Value * 2 * MultiCameraImageWidth;
            }
        }

        
        /// <summary>
        /// Resamples each row to MultiCameraImageWidth pixels at destinationArrayOffset + row * 2 *
        /// width bytes. The source column advances by Columns / width per output pixel. For
        /// example, 200 columns at width 100 samples columns 0, 2, ..., 198, while 50 columns at
        /// width 100 writes each source pixel twice.
        /// </summary>
        public override void ScaleFrameData(in byte[] destinationArray, CombinationStrategy strategy,
            int destinationArrayOffset)
        {
            var k = MultiCameraImageWidth * 2; // in bytes
            var scaleFactor = (float)Columns.Value / MultiCameraImageWidth;
            // Near-equal widths take the plain per-row byte copy, since k bytes then cover exactly
            // one source row.
            var equal = MathF.Abs(scaleFactor - 1.0f) < 0.0001f;
            // lineLength is the highest index of OrigLine, so the check p < lineLength keeps p + 1
            // inside the array.
            var lineLength = OrigLine.Length - 1;
            for (var i = 0; i < Rows.Value; i++)
            {
                if (equal)
                {
                    Buffer.BlockCopy(OrigLine, i * k, destinationArray, i * k + destinationArrayOffset, k);
                    continue;
                }

                var c = 0;
                for (float j = 0; j < Columns.Value; j += scaleFactor)
                {
                    var p = i * Columns.Value + (int)j;
                    // ScaleDown averages each sampled pixel with its right neighbour. The
                    // column check keeps the last pixel of a row from reading into the next row.
                    if (strategy == CombinationStrategy.ScaleDown && p < lineLength && (int)j < Columns.Value - 1)
                    {
                        _multiCameraBuffer[c++] = (ushort)((OrigLine[p] + OrigLine[p + 1]) * 0.5);
                    }
                    else
                    {
                        _multiCameraBuffer[c++] = OrigLine[p];
                    }
                }

                Buffer.BlockCopy(_multiCameraBuffer, 0, destinationArray, i * k + destinationArrayOffset, k);
            }
        }
    }
}
