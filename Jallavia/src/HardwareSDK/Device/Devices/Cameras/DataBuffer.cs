/*
 * Byte buffer for frame data that tracks a filled Length and a payload window, DataStart plus
 * DataSize, inside a possibly larger array. Append and SetData fill or replace the contents. Reset
 * rewinds the counters for reuse, and Copy makes detached copies.
 */
using System;

namespace Jallavia.HardwareSDK.Device.Devices.Cameras
{
    public class DataBuffer
    {
        /// <summary>
        /// Allocates dataSize plus extra bytes with Length 0. For example, (100, 16) gives
        /// MaxLength 116, DataEnd 100 and Extra 16.
        /// </summary>
        public DataBuffer(int dataSize, int extra=0)
        {
            DataSize = dataSize;
            Data = new byte[dataSize+extra];
        }
        
        /// <summary>
        /// Wraps the given array without copying it and treats it as full, so Length and DataSize
        /// both equal its length.
        /// </summary>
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
        
        
        /*
         * Max for one frame (may contain header and / or footer in data)
         */
        public int FrameLength { get; set; }
        public int AvailableFrame => FrameLength - Length;

        /// <summary>
        /// Writes at the current Length and advances it. BlockCopy throws when the bytes do not fit
        /// in Data.
        /// </summary>
        public void Append(byte[] data, int offset, int length)
        {
            Buffer.BlockCopy(data, offset, Data, Length, length);
            Length += length;
        }

        /// <summary>
        /// Copies into the existing array, which must be at least as long as the span. DataSize is
        /// unchanged.
        /// </summary>
        public void SetData(in ReadOnlySpan<byte> data)
        {
            data.CopyTo(Data);
            Length = data.Length;
            DataStart = 0;
        }
        
        public void SetData(in byte[] data)
        {
            // Replaces the array reference, so MaxLength follows the new array while DataSize
            // keeps its old value.
            Data = data;
            Length = Data.Length;
            DataStart = 0;
        }

        
        /// <summary>
        /// Copies this buffer. With length 0 the whole buffer is cloned, keeping DataStart and Length.
        /// Otherwise only the given subsection is copied; the copy has DataStart 0 and Length equal to parameter length.
        /// </summary>
        public DataBuffer Copy(int offset=0, int length=0)
        {
            if (length == 0)
            {
                var dataCopy = (byte[]) Data.Clone();
                return new DataBuffer(dataCopy){DataStart = DataStart, Length = Length, DataSize = DataSize};
            }
            else
            {
                var data = new byte[length];
                // offset counts from DataStart, not from the start of the array.
                Buffer.BlockCopy(Data, DataStart + offset, data, 0, length);
                return new DataBuffer(data){DataStart = 0, Length = length, DataSize = length}; 
            }
        }
        
        /// <summary>
        /// Keeps the array and its bytes, and returns this so calls can be chained.
        /// </summary>
        public DataBuffer Reset()
        {
            DataStart = 0;
            Length = 0;
            return this;
        }

        public int ToIntBigEndian(int pos)
        {
            // Reads four bytes at an absolute index, ignoring DataStart. Bytes 00 00 01 02 give
            // 258, and a first byte of 0x80 or more gives a negative value.
            return Data[pos] << 24 | Data[pos + 1] << 16 | Data[pos + 2] << 8 | Data[pos + 3];
        }
    }
}
