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

        /// <summary>
        /// Frames and header already in memory; File is set by the caller.
        /// </summary>
        protected RawFile(List<RawFrame> frames, RawHeader header)
        {
            this.frames = frames;
            _header = header;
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
        public IEnumerable<List<RawFrame>> ReadFramesIterator(int chunks = 1, int[] bands = null, long frameOffset = 0)
        {
            return ReadFramesIterator(chunks, bands, frameOffset, true);
        }

        public IEnumerable<List<RawFrame>> ReadFramesIterator(int chunks, int[] bands, long frameOffset, bool reuseFrame)
        {
            return FrameIterator.ReadFramesIterator(File, ReadHeader(), chunks, bands, frameOffset, reuseFrame);
        }

        public string File { get; set; }

        public string HeaderFile => RawHeader.FindHeaderFileByRaw(File);

        public bool Exists => System.IO.File.Exists(File);

        public byte[] ReadRawHeader() => FrameListFromRaw.ReadRawHeader(File, ReadHeader());

        public ZalneTiaHeader ZalneTiaHeader => ZalneTiaHeader.Parse(ReadRawHeader());

        /// <summary>
        /// Drops the frames and header held in memory; they are read again from the files when
        /// asked for.
        /// </summary>
        public void CleanUp()
        {
            frames = null;
            _header = null;
        }

        public void Save(string file)
        {

        }


    }
}
