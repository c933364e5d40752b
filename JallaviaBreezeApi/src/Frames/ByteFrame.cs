/*
 * Holds one sensor line as a flat byte array of Rows × Columns values stored band after band, so
 * value (w, p) sits at w * Columns + p. CopyFromBuffer fills it and reorders pixel-interleaved
 * input into that layout. The flip, the indexers, the block gather and ToByteArray all work on
 * that same array in place.
 */
using System;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames
{
    public class ByteFrame : RawFrame
    {
        private readonly byte[] _origLine;

        public ByteFrame(BandCount rows, LineWidth lineWidth, BandNames bandNames) : base(rows, lineWidth, bandNames)
        {
            _origLine = new byte[rows.Value * lineWidth.Value];
        }

        public override DataSize DataType => DataSize.Byte;

        public override Array OrigArray => _origLine;

        public override void CopyFromBuffer(PixelLineWithTimestamp pixelLine, Interleave interleave, ByteOrder dataOrder = ByteOrder.LittleEndian)
        {
            PixelLine.CopyFromAndParseTimeStamps(pixelLine);
            var buffer = pixelLine.PixelData;

            switch (interleave)
            {
                case Interleave.Bil:
                case Interleave.BSQ:
                    // These layouts already match band-major storage, so one block copy of the
                    // whole line is enough. The source must hold at least _origLine.Length bytes
                    // after DataStart.
                    Buffer.BlockCopy(buffer.Data, buffer.DataStart, _origLine, 0, _origLine.Length);
                    break;
                case Interleave.BIP:
                    for (var step = 0; step < Columns.Value; step++)
                    {
                        // Pixel-interleaved input keeps each pixel's bands next to each other:
                        // with Rows = 3 and Columns = 4, pixel 1 reads source offsets 3 to 5 and
                        // writes indexes 1, 5 and 9.
                        var offset = buffer.DataStart + step * Rows.Value;
                        for (var i = 0; i < Rows.Value; i++)
                        {
                            _origLine[i * Columns.Value + step] = buffer.Data[offset + i];
                        }
                    }
                    break;
            }
        }

        public override void FlipPixels()
        {
            // Mirrors each band row in place; with Columns = 5 it swaps 0 with 4 and 1 with 3, and
            // leaves 2 where it is.
            var halfBand = Columns.Value / 2;
            var index = 0;
            var lastIndex = index;
            for (var rowIndex = 0; rowIndex < Rows.Value; rowIndex++)
            {
                var lastColumnIndex = lastIndex + Columns.Value - 1;
                for (var columnIndex = 0; columnIndex < halfBand; columnIndex++)
                {
                    (_origLine[lastColumnIndex - columnIndex], _origLine[lastIndex + columnIndex]) =
                        (_origLine[lastIndex + columnIndex], _origLine[lastColumnIndex - columnIndex]);
                }

                index++;
                lastIndex += Columns.Value;
            }
        }

        /// <summary>
        /// Fills band row w from buffer and returns the next unread index, so successive calls can
        /// walk one buffer band by band.
        /// </summary>
        public int CopyFromBufferBsq(byte[] buffer, int w, int index)
        {
            for (var i = 0; i < Columns.Value; i++)
            {
                this[w, i] = buffer[index++];
            }

            return index;
        }

        public sealed override float this[int w, int p]
        {
            // The setter drops any fractional part, so assigned values should lie in 0 to 255.
            get => _origLine[w * Columns.Value + p] & 0xFF;
            set => _origLine[w * Columns.Value + p] = (byte)value;
        }

        public sealed override float this[int i]
        {
            get => _origLine[i] & 0xFF;
            set => _origLine[i] = (byte)value;
        }

        public override unsafe void CopyFrameBlock(FloatMatrix matrix, int[] blockIndexMap)
        {
            // Gathers the bytes at the offsets in blockIndexMap into consecutive matrix entries.
            // Every offset must lie inside the line, and all three arrays must be non-empty
            // because element zero is pinned.
            fixed (byte* sourcePtr = &_origLine[0])
            {
                fixed (float* dataPtr = &matrix.Data[0])
                {
                    fixed (int* blockIndexMapPtr = &blockIndexMap[0])
                    {
                        var tmpDataPtr = dataPtr;
                        var tmpBlockIndexMapPtr = blockIndexMapPtr;

                        for (var i = 0; i < blockIndexMap.Length; i++)
                        {
                            var c = *(sourcePtr + *tmpBlockIndexMapPtr);

                            *tmpDataPtr = c & 0xFF;
                            tmpDataPtr++;
                            tmpBlockIndexMapPtr++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the internal array rather than a copy, so changes the caller makes alter this
        /// frame.
        /// </summary>
        public override byte[] ToByteArray() => _origLine;
    }
}
