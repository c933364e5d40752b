/*
 * Holds a byte array with a payload window (DataStart, DataSize) and a fill count (Length), so
 * frame bytes can be appended piece by piece, replaced, copied out or read as big-endian integers.
 * The array may be longer than the payload, and Extra counts the bytes after DataEnd.
 */
using System;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public class DataBuffer
    {
        public DataBuffer(int dataSize, int extra = 0)
        {
            DataSize = dataSize;
            // Length starts at 0, so the whole array is Available; for example, DataBuffer(100, 8)
            // gives MaxLength 108, DataEnd 100 and Extra 8.
            Data = new byte[dataSize + extra];
        }

        public DataBuffer(in byte[] data)
        {
            Data = data;
            DataSize = Length = data.Length;
        }

        public byte[] Data { get; private set; }
        public int DataStart { get; set; }
        public int DataSize { get; init; }
        public int MaxLength => Data.Length;
        public int Available => Data.Length - Length;
        public int Length { get; set; }
        public int DataEnd => DataStart + DataSize;
        public int Extra => MaxLength - DataEnd;
        public int FrameLength { get; set; }
        /// <summary>
        /// Counts the bytes still needed to fill FrameLength.
        /// </summary>
        public int AvailableFrame => FrameLength - Length;


        public void Append(byte[] data, int offset, int length)
        {
            // Writes at Length, so appends follow each other; Buffer.BlockCopy throws if length
            // exceeds Available.
            Buffer.BlockCopy(data, offset, Data, Length, length);
            Length += length;
        }

        public void SetData(in ReadOnlySpan<byte> data)
        {
            // Copies into the existing array and throws if the span is longer; the array overload
            // below takes the caller's array itself, and neither changes DataSize.
            data.CopyTo(Data);
            Length = data.Length;
            DataStart = 0;
        }

        public void SetData(in byte[] data)
        {
            Data = data;
            Length = Data.Length;
            DataStart = 0;
        }

        // Returns a new buffer
        public DataBuffer Copy(int offset = 0, int length = 0)
        {
            // A length of 0 clones the whole buffer with its window; otherwise length bytes from
            // DataStart plus offset become a buffer whose window is exactly those bytes.
            if (length == 0)
            {
                return new DataBuffer((byte[])Data.Clone())
                {
                    DataStart = DataStart,
                    Length = Length,
                    DataSize = DataSize,
                };
            }
            
            var data = new byte[length];
            Buffer.BlockCopy(Data, DataStart + offset, data, 0, length);
            return new DataBuffer(data)
            {
                DataStart = 0,
                Length = length,
                DataSize = length
            };
        }

        /// <summary>
        /// Copies the filled bytes into the target's own array, which must be at least Length long.
        /// </summary>
        public void CopyTo(DataBuffer target)
        {
            Buffer.BlockCopy(Data, 0, target.Data, 0, Length);
            target.DataStart = DataStart;
            target.Length = Length;
        }

        public DataBuffer Reset()
        {
            DataStart = 0;
            Length = 0;
            return this;
        }

        public int ToIntBigEndian(int pos)
        {
            // Most significant byte first: the bytes 00 00 01 02 give 258.
            return (
                Data[pos] << 24 |
                Data[pos + 1] << 16 |
                Data[pos + 2] << 8 |
                Data[pos + 3]);
        }
    }
}
