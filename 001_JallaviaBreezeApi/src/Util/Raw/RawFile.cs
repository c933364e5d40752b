using System;
using System.Collections.Generic;
using System.IO;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class RawFile : IRawFile
    {

        private List<RawFrame> frames;

        private RawHeader _header;

        public RawFile(string rawFile)
        {
            File = rawFile;
        }

        public RawHeader ReadHeader()
        {
            if (_header == null)
            {
                _header = RawHeader.FindByRaw(File);
            }
            return _header;
        }

        public List<RawFrame> ReadFrames()
        {
            if (frames == null)
            {
                return frames = new FrameListFromRaw(File, ReadHeader());
            }
            return frames;
        }

        /**
         * Loads incrementally instead of loading the whole file at once into memory
         */
        public IEnumerable<List<RawFrame>> ReadFramesIterator(int chunks = 1, int[] bands = null)
        {
            long rawBandOffset = ReadHeader().HeaderOffset;
            using FileStream fileStream = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read);
            fileStream.Position = rawBandOffset;

            // The header is cached by ReadHeader above, so _header is set from here on.
            int bandCount = _header.BandCount.Value;
            int lineWidth = _header.LineWidth.Value;
            int dataSize = (int) _header.DataSize;

            FrameCount frameCount = _header.FrameCount;
            // One frame holds bandCount * lineWidth * dataSize bytes, for example 3 bands of 4
            // pixels at 2 bytes is 24 bytes. Band skipping seeks by this full size even when fewer
            // bands are kept.
            int buffSize = bandCount * lineWidth * dataSize;

            RawFrame[] rawFrames = new RawFrame[chunks];
            bool readFully = true;
            BandNames bandNames = _header.BandNames;
            
            int partialLine = lineWidth * dataSize;
            int partialBuffSize = buffSize;
            // Only pixel-interleaved files take the band subset. With any other interleave the
            // full frames are read and the bands argument has no effect.
            if (bands != null)
            {
                Interleave interleave = _header.Interleave;
                if (interleave.Equals(Interleave.Pixel))
                {
                    bandCount = bands.Length;
                    bandNames = bandNames.GetPart(bands);
                    partialBuffSize = bandCount * _header.LineWidth.Value * dataSize;
                    readFully = false;
                }
            }
            // The same chunks frames and buffers are reused for every batch, so a yielded list is
            // overwritten when the next batch is read. Copy the frames if they must outlive the
            // iteration.
            for (int i = 0; i < chunks; i++)
            {
                rawFrames[i] = RawHelper.CreateFrame(_header.DataSize, new BandCount(bandCount), _header.LineWidth, bandNames, 0);
                byte[] buffer = new byte[partialBuffSize];
                rawFrames[i].PixelLine.PixelData = new DataBuffer(ref buffer);
            }

            for (int frame = 0; frame < frameCount.Value;)
            {
                var ret = new List<RawFrame>();
                for(int j = 0; j < chunks; j++)
                {
                    // The last batch may hold fewer than chunks frames when frameCount is not a
                    // multiple of chunks.
                    if(frame >= frameCount.Value)
                    {
                        break;
                    }
                    RawFrame rawFrame = rawFrames[j];
                    byte[] buffer = rawFrame.PixelLine.PixelData.Data;
                    if (readFully)
                    {
                        fileStream.Read(buffer, 0, buffer.Length);
                    } else
                    {

                        int offset = 0;
                        // Absolute start of this frame in the file, computed in long so that large
                        // files do not overflow int.
                        long currentOffset = rawBandOffset + (long)frame * buffSize;

                        for(int i = 0; i < bands.Length; i++)
                        {
                            // Each chosen band is taken as one run of lineWidth * dataSize bytes
                            // at bands[i] times that size from the frame start. The bands keep the
                            // caller's order in the buffer.
                            int index = bands[i] * partialLine;
                            fileStream.Seek(currentOffset + index, SeekOrigin.Begin);
                            fileStream.Read(buffer, offset, partialLine);
                            offset += partialLine;
                        }
                    }
                    
                    rawFrame.PixelLine.FrameNumber = frame;
                    rawFrame.PixelLine.PixelData.SetData(ref buffer);

                    rawFrame.CopyFromBuffer(rawFrame.PixelLine, _header.Interleave, _header.ByteOrder);
                    ret.Add(rawFrame);
                    frame++;
                }
                yield return ret;
            }
            yield break;
        }

        public string File { get; set; }

        public void Save(string file)
        {

        }


    }
}
