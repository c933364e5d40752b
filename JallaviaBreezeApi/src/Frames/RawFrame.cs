/*
 * Adds a camera line's timestamps, frame number and multi-camera width to Frame. It also adds
 * byte-level operations that work on any subtype through OrigArray and DataType. Frames can be
 * copied, serialized to Base64, combined vertically or side by side into a shared byte array,
 * flipped by band, and saved. Reuse hands a frame back to the queue it came from. Copies inherit
 * that queue, so they go back to it too.
 */
using MathNet.Numerics;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Jallavia.Breeze.Api.Frames
{
    // Base class for efficient internal frames, handling data 64 (double), 32 (float) and 16 (ushort) at the moment
    public abstract class RawFrame : Frame
    {
        /// <summary>
        /// A new frame starts with a line whose frame number is -1 until CopyFromBuffer or From
        /// assigns one.
        /// </summary>
        public PixelLineWithTimestamp PixelLine { get; set; } = new PixelLineWithTimestamp(-1);

        protected RawFrame(BandCount rows, LineWidth frameColumns, BandNames bandNames) :
            base(rows, frameColumns, bandNames)
        {
        }

        public abstract void CopyFrameBlock(FloatMatrix matrix, int[] blockIndexMap);

        public abstract void CopyFromBuffer(PixelLineWithTimestamp pixelLine, Interleave interleave, ByteOrder dataOrder = ByteOrder.LittleEndian);

        public abstract void FlipPixels();

        public long UtcTicks { get { return PixelLine.InTime; } }

        public long FrameNumber { get { return PixelLine.FrameNumber; } }

        //Accommodates for the smaller image width in multicamera setups
        public int MultiCameraImageWidth { get; set; }

        public override string ToString()
        {
            return base.ToString() + ", " + UtcTicks.ToString();
        }

        public RtConcurrentQueue<RawFrame> ReuseQueue { get; set; }
        /// <summary>
        /// Does nothing when no queue is set. Once queued, the frame may be handed out again, so
        /// the caller should stop using it.
        /// </summary>
        public void Reuse()
        {
            ReuseQueue?.Add(this);
        }

        // Copy dataframe into byte array
        public virtual byte[] ToByteArray()
        {
            // The byte length is the element count times the bytes per element. For example,
            // 64,000 float pixels give 256,000 bytes.
            byte[] bytes = new byte[OrigArray.Length * (int)DataType];
            Buffer.BlockCopy(OrigArray, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public abstract Array OrigArray { get; }

        /// <summary>
        /// A frame of the same kind and size with a copy of the pixels and the line's timestamps;
        /// it goes back to the same reuse queue.
        /// </summary>
        public RawFrame Copy()
        {
            var copy = RawHelper.CreateFrame(DataType, Rows, Columns, BandNames, MultiCameraImageWidth);
            // The byte count is FrameSize × bytes per pixel, so the new frame must have the same
            // size and type.
            Buffer.BlockCopy(OrigArray, 0, copy.OrigArray, 0, FrameSize * (int)DataType);
            copy.PixelLine = PixelLine.Copy(true);
            copy.ReuseQueue = ReuseQueue;
            return copy;
        }

        /// <summary>
        /// The pixels are kept row-major (band rows of Columns pixels), so this is a plain byte
        /// copy; indices and count are in bytes.
        /// </summary>
        public void WriteToBufferInRowMajorFormat(byte[] buffer, int sourceIndex, int destinationIndex, int count)
        {
            CopyToBuffer(buffer, sourceIndex, destinationIndex, count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void CopyToBuffer(Array buffer, int sourceIndex, int destinationIndex, int count)
        {
            // Offsets and count are in bytes, not pixels.
            Buffer.BlockCopy(OrigArray, sourceIndex, buffer, destinationIndex, count);
        }

        public static string ToBase64(List<RawFrame> frames)
        {
            StringBuilder sb = new StringBuilder();
            // The header comes from the first frame only. The layout is type:rows:columns:bands
            // separated by ';':count:, followed by each frame's Base64 appended with no separator.
            // An empty list gives an empty string.
            if (frames.Count > 0)
            {
                RawFrame first = frames[0];
                sb.Append((int)first.DataType); sb.Append(':');
                sb.Append(first.Rows.Value); sb.Append(':');
                sb.Append(first.Columns.Value); sb.Append(':');
                foreach (String band in first.BandNames)
                { sb.Append(band); sb.Append(';'); }
                sb.Append(':');
                sb.Append(frames.Count); sb.Append(':');
                foreach (RawFrame frame in frames)
                {
                    sb.Append(Convert.ToBase64String(frame.ToByteArray()));
                }
            }
            return sb.ToString();
        }

        public enum CombinationStrategy
        {
            ScaleUp,
            ScaleDown
        }

        public virtual void CombineIntoFrame(in RawFrame[] frames, in byte[] destinationArray, int destinationColumns, CombinationStrategy strategy)
        {
            // Only frames of this frame's width can be concatenated.
            if (frames.Any(f => f.Columns.Value != this.Columns.Value))
            {
                throw new NotImplementedException("Different widths of frame columns");
            }

            // This frame's bytes go first, and each following frame starts where the previous one
            // ended. For example, 10 rows × 640 columns × 4 bytes puts the next frame at byte
            // 25,600.
            var index = this.Rows.Value * this.Columns.Value * (int)this.DataType;
            this.CopyToBuffer(destinationArray, 0, 0, index);

            foreach (var frame in frames)
            {
                var copySize = frame.Columns.Value * frame.Rows.Value * (int)frame.DataType;
                frame.CopyToBuffer(destinationArray, 0, index, copySize);
                index += copySize;
            }
        }

        /// <summary>
        /// Puts the frames side by side: destination row r is row r of this frame followed by row
        /// r of each frame in turn.
        /// </summary>
        public virtual void MergeParallel(in RawFrame[] frames, in byte[] destinationArray, int destinationRows)
        {
            int index = 0;
            // Each frame must have at least destinationRows rows. Row r is read at r × that
            // frame's own row byte length.
            for (int r = 0; r < destinationRows; r++)
            {
                int rowBytes = Columns.Value * (int)DataType;
                CopyToBuffer(destinationArray, r * rowBytes, index, rowBytes);
                index += rowBytes;
                foreach (var frame in frames)
                {
                    rowBytes = frame.Columns.Value * (int)frame.DataType;
                    frame.CopyToBuffer(destinationArray, r * rowBytes, index, rowBytes);
                    index += rowBytes;
                }
            }
        }

        public virtual void ScaleFrameData(in byte[] destinationArray, CombinationStrategy strategy, int destinationArrayOffset)
        {
            throw new NotImplementedException();
        }

        public void FlipBands()
        {
            // Rows are swapped top to bottom through a pooled temporary row. With an odd count the
            // middle row stays. The pool may return a longer array, but only rowLength bytes of it
            // are used.
            int halfRows = Rows.Value / 2;
            int rowLength = Columns.Value * (int)DataType;

            var bytePool = ArrayPool<byte>.Shared;
            var tempRow = bytePool.Rent(rowLength);
            Array array = OrigArray;

            int indexTop = 0;
            int indexBot = rowLength * (Rows.Value - 1);

            for (int w = 0; w < halfRows; w++)
            {
                Buffer.BlockCopy(array, indexTop, tempRow, 0, rowLength);
                Buffer.BlockCopy(array, indexBot, array, indexTop, rowLength);
                Buffer.BlockCopy(tempRow, 0, array, indexBot, rowLength);
                indexTop += rowLength;
                indexBot -= rowLength;
            }
            bytePool.Return(tempRow);
        }

        public void Save(string folder, string name)
        {
            // Writes this single frame with its band names and RGB band choice as a raw file and
            // header under the given folder and name.
            RawFileWriter.WriteFramesAndHeader(folder, name, new List<RawFrame> { this }, BandNames, RgbBands, "", null);
        }
    }
}
