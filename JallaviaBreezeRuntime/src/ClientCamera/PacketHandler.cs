/*
 * Rebuilds camera frames from a byte stream that arrives in arbitrary packet-sized pieces.
 * TempBuffer collects the raw bytes and records where the four-byte start marker appears. Handle
 * appends each packet and looks for a marker followed by a full header. It reads the frame number
 * from every header, but reads the metadata size and timestamp count only from the first, building
 * one PacketHeaderInfo for the handler's lifetime. It then copies frame bytes into the pixel
 * line's data buffer and shifts consumed bytes out of TempBuffer, returning true when a pixel line
 * is complete. Once a header is found, later packets are copied straight from the packet until the
 * frame is full.
 */
using System;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.ClientCamera
{
    public class PacketHandler
    {
        /// <summary>
        /// Data holds up to five frames of bytes. IndexArray records up to 100 marker positions,
        /// with Index the last used slot (-1 for none). _temp is a second buffer that Shift swaps
        /// with Data so nothing is reallocated.
        /// </summary>
        public class TempBuffer
        {
            public byte[] Data;
            public int[] IndexArray;
            public int Index;
            private byte[] _temp;

            public TempBuffer(int dataSize)
            {
                Data = new byte[dataSize * 5];
                IndexArray = new int[100];
                Index = -1;
                _temp = new byte[dataSize * 5];
            }

            public int Length { get; private set; }

            /// <summary>
            /// Gives the end of the bytes that belong to the current frame. For example, with
            /// markers [0, 500], Index 1 and Length 800 it returns 500; with markers [40] it
            /// returns 40; with no markers it returns Length.
            /// </summary>
            public int LengthOrNextIndex()
            {
                if (Index >= 0)
                {   //Index[0], prioritera index 0 (om det finns innan 0 ska det egentligen inte gå?)
                    if (IndexArray[0] > 0){ return IndexArray[0];}
                    if (Index > 0){ return IndexArray[1];}
                }
                return Length;
            }

            public void Append(byte[] packet, int startPos, int size)
            {
                if (size < 0 || startPos + size > packet.Length)
                {
                    throw new ArgumentException($"Invalid startPos ({startPos}), size ({size}) packet length ({packet.Length}) combination");
                }
                // Handle always passes startPos 0, so length equals size there.
                var length = size - startPos; //Data length in the packet.
                if (length + Length > Data.Length)
                {
                    // Bytes beyond the buffer's capacity are dropped.
                    length = Data.Length - Length; //To avoid going beyond the Data length, adjust the copy length.
                }
                Buffer.BlockCopy(packet, startPos, Data, Length, length); //Copy from package to rest of Data buffer
                Length += length;
                if (Length >= 4) //Check byte values efter ny data. Bör göras för att kolla om start frame finns i den bit som kollades förra sist så att funkar med package 12-13 1-2 2-3 är.
                {
                    //Controll decline if last package start at the 3th (index 2) byte
	                var startIndex = Math.Max(0, Length - length - 3);
                    //Controll inclusive end at 3th position (index 2) last byte is 3 less then length
                    var stopIndex = Length - 3; 
					// For example, with Length 10 before appending 6 bytes, Length becomes 16 and
					// i runs from 7 to 12, so a marker that started in the previous packet's last
					// three bytes is still found.
					for (var i = startIndex; i < stopIndex; ++i)
                    {
                        //This is the StartFrame 68DD3EF4 IF CHANGES HERE ALSO DO IN StreamClient.cs
                        if (104==Data[i] && 221 == Data[i + 1] && 62 == Data[i + 2] && 244 == Data[i + 3])
                        {
                            // Once IndexArray is full, scanning stops and later markers in this
                            // packet are not recorded.
                            if (Index >= IndexArray.Length - 1)
                            {
                                return;
                            }
                            IndexArray[++Index] = i;
                        }
                    }
                }
            }

            public byte GetByte(int pos)
            {
                return Data[pos];
            }

            public int ToIntBigEndian(int pos)
            {
                return ByteHandler.ToIntBigEndian(Data, pos);
            }

            public void Clear()
            {
                Length = 0;
                Index = -1;
            }

            public void Shift(int pos, bool removeIndex)
            {
                //Shift out
                if (pos >= Length)
                {
                    // The buffer is emptied, but recorded marker positions are still adjusted
                    // below.
                    Length = 0; //Index[] should be empty
                }
                else
                {
                    //_temp <= Data
                    Buffer.BlockCopy(Data, pos, _temp, 0, Length - pos);

                    //Swap Data with _temp
                    var data = Data;
                    // The remainder now sits at the start of _temp, and swapping the arrays makes
                    // it the new Data without another copy.
                    var temp = _temp;
                    _temp = data;
                    Data = temp;

                    Length = Math.Max(0, Length - pos);
                }
                //RemoveIndex
                if (removeIndex)
                {
                    // Drops the first marker and rebases the rest, e.g. markers [0, 500] after
                    // Shift(500, true) become [0] with Index 0.
                    for (var i = 1; i <= Index; i++)
                    {
                        IndexArray[i - 1] = IndexArray[i] - pos;
                    }
                    Index--;
                }
                else //Shift all index values
                {
                    // Keeps every marker and rebases it, so a marker at 40 moves to 0 after
                    // Shift(40, false).
                    for (var i = 0; i <= Index; ++i)
                    {
                        IndexArray[i] -= pos;
                    }
                }
            }

            public int NextIndex()
            {
                return Index < 0 ? -1 : IndexArray[0];
            }
        }

        /// <summary>
        /// The offsets are measured in bytes from a frame's start marker and give where Handle
        /// reads the frame number, the metadata size and the timestamp count.
        /// </summary>
        private const int sizeOfInt = 4;
        private const int frameNumberOffset = 4;
        private const int metaDataOffset = 20;
        private const int timeStampOffset = 28;

        private readonly TempBuffer _tempBuffer;
        private readonly Action<PacketHeaderInfo> _onHeader;
        private readonly int _headerSize;
        private readonly int _maxMetaDataSize;
        private readonly int _maxNumberOfTimeStamps;

        private bool _headerFound;
        private PacketHeaderInfo _packetHeader;

        /// <summary>
        /// FrameLength is data plus metadata plus 4 bytes per timestamp, and AllLength adds the
        /// header: data 1000, metadata 50 and 2 timestamps give 1058 and, with a 35-byte header,
        /// 1093.
        /// </summary>
        public class PacketHeaderInfo
        {
            public int HeaderSize;
            public int MetaDataSize;
            public int DataSize;
            public int TimeStamps;
            public int FrameLength;
            public int AllLength;

            public PacketHeaderInfo(int headerSize, int metaDataSize, int dataSize, byte timeStamps)
            {
                HeaderSize = headerSize;
                MetaDataSize = metaDataSize;
                DataSize = dataSize;
                TimeStamps = timeStamps;
                FrameLength = dataSize + MetaDataSize + (TimeStamps * sizeOfInt);
                AllLength = FrameLength + HeaderSize;
            }
        }

        public PacketHandler(int headerSize, int maxMetaDataSize, int maxNumberOfTimeStamps, int dataSize, Action<PacketHeaderInfo> onHeader = null)
        {
            _tempBuffer = new TempBuffer(dataSize);
            _onHeader = onHeader;
            _headerSize = headerSize;
            _maxMetaDataSize = maxMetaDataSize;
            _maxNumberOfTimeStamps = maxNumberOfTimeStamps;
        }

        /// <summary>
        /// Returns true only when the pixel line's data buffer has just been filled; false means
        /// more packets are needed.
        /// </summary>
        public bool Handle(PixelLineWithTimestamp pixelLine, byte[] packet, int size)
        {
            _tempBuffer.Append(packet, 0, size);
            var nextIndex = _tempBuffer.NextIndex();
            var dataBuffer = pixelLine.PixelData;

            // A new marker inside the part of the frame still to be filled means a new frame began
            // before the current one was complete, so the line restarts from that marker.
            if (!_headerFound || ( nextIndex >= 0 && nextIndex < dataBuffer.AvailableFrame ))
            {
                pixelLine.Reset();
                var pos = nextIndex + _headerSize;
                // Without a marker, or before the whole header is buffered, the line stays reset
                // and the bytes wait in TempBuffer for the next packet.
                if (nextIndex >= 0 && _tempBuffer.Length >= pos)
                {
                    pixelLine.InTime = PrecisionTime.UtcTicks;
                    pixelLine.FrameNumber = _tempBuffer.ToIntBigEndian(nextIndex + frameNumberOffset);

                    // The metadata size and timestamp count are read only from the first header;
                    // every later frame is assumed to share them until the handler is recreated.
                    if (null == _packetHeader)
                    {
                        var metaDataSize = _tempBuffer.ToIntBigEndian(nextIndex + metaDataOffset);
                        // Oversized header fields throw; StreamClient catches this and
                        // resynchronizes.
                        if (metaDataSize > _maxMetaDataSize)
                        {
                            throw new Exception($"Meta data size {metaDataSize} exceeds maximum allocated size of {_maxMetaDataSize}");
                        }

                        var timestamps = _tempBuffer.GetByte(nextIndex + timeStampOffset);
                        if (timestamps > _maxNumberOfTimeStamps)
                        {
                            throw new Exception($"Timestamp number {timestamps} exceeds maximum allowed timestamps of {_maxNumberOfTimeStamps}");
                        }

                        _packetHeader = new PacketHeaderInfo(_headerSize, metaDataSize, dataBuffer.DataSize, timestamps);
                        _onHeader?.Invoke(_packetHeader);
                    }

                    dataBuffer.DataStart = _packetHeader.MetaDataSize;
                    dataBuffer.FrameLength = _packetHeader.FrameLength;

                    var nextPos = _tempBuffer.LengthOrNextIndex(); //nästa store eller längd av tempbuffer
                    // Copies up to the next marker or the end of the buffered bytes, but no more
                    // than the space left in the frame.
                    var copyLength = Math.Min(nextPos - pos, dataBuffer.AvailableFrame);
                    if (copyLength >= 0)
                    {
                        dataBuffer.Append(_tempBuffer.Data, pos, copyLength);
                        // Removes the header, the copied bytes and the consumed marker.
                        _tempBuffer.Shift(copyLength + pos, true); //pos==index of start new frame
                        if (dataBuffer.AvailableFrame > 0)
                        {
                            _headerFound = true;
                            return false;
                        }
                    }
                    else //Lägg in resterande in i tempbuffer, dock ej det sista om det är övre och de bör vara index
                    {
                        // A negative length means the marker is not yet at position 0. For
                        // example, with the marker at 40 and header size 35, pos is 75 and nextPos
                        // is 40, so the 40 leading bytes are dropped and the next call starts
                        // aligned.
                        _tempBuffer.Shift(nextPos, false);
                        return false;
                    }

                    return true;
                }
            }
            else
            {
                // With the header already found, bytes come straight from the packet. The same
                // count is shifted out of TempBuffer so it does not keep bytes the line already
                // holds.
                var copyLength = Math.Min(dataBuffer.AvailableFrame, size);
                dataBuffer.Append(packet, 0, copyLength);
                _tempBuffer.Shift(copyLength, false);

                if (0 == dataBuffer.AvailableFrame)
                {
                    _headerFound = false;
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// Drops buffered bytes and the partial frame state, but keeps the header info read from
        /// the first frame.
        /// </summary>
        public void ReSync()
        {
            _tempBuffer.Clear();
            _headerFound = false;
        }

        public int TempBufferLength { get { return _tempBuffer.Length; } }
    }
}
