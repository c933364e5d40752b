/*
 * Writes raw frames to a file, optionally cropping each one to a bounding box, and can place a
 * binary header at the start of the file. Live wraps a writer with a queue and a background task,
 * so callers enqueue frames while the task writes them in queue order. Finish drains the queue,
 * rewrites the header, closes the file and returns how many frames were written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class RawFileFrameWriter : IDisposable
    {
        /// <summary>
        /// Incremented once per WriteFrame and reported through LineCount.
        /// </summary>
        private int _lineCount;
        private readonly FileStream _fileStream;
        private readonly SKRect? _boundingBox;

        /// <summary>
        /// Holds one whole frame: band count times the crop or line width times bytes per value.
        /// </summary>
        private readonly byte[] _byteBuffer;

        /// <summary>
        /// Producer/consumer wrapper; until the queue is completed, only the worker task writes
        /// frames.
        /// </summary>
        public class Live
        {
            private readonly RawFileFrameWriter _writer;
            public string File { get; }

            private readonly BlockingCollection<RawFrame> rawFrames = new();
            private readonly Task worker;

            /// <summary>
            /// A header given here is written before any frame, so frames follow it in the file.
            /// </summary>
            public Live(string file, BandCount bandCount, LineWidth lineWidth, DataSize dataSize, ZalneTiaHeader? header)
            {
                File = file;
                _writer = new RawFileFrameWriter(file, bandCount, lineWidth, dataSize);
                if (header != null)
                {
                    _writer.WriteRawHeader(header.CreateHeader());
                }

                // Runs until CompleteAdding has been called and the queue is empty.
                worker = Task.Run(() =>
                {
                    foreach (RawFrame rawFrame in rawFrames.GetConsumingEnumerable())
                    {
                        _writer.WriteFrame(rawFrame);
                    }
                });
            }
            
            public void Close()
            {
                rawFrames.CompleteAdding();
                // Waits at most 30 seconds; the writer is then disposed whether or not the worker
                // has finished.
                worker.Wait(TimeSpan.FromSeconds(30));
                _writer.Dispose();
            }


            /// <summary>
            /// BlockingCollection throws here once Close or Finish has completed the queue.
            /// </summary>
            public void AddFrameToQueue(RawFrame frame)
            {
                rawFrames.Add(frame);
            }

            public FrameCount Finish(ZalneTiaHeader? header)
            {
                rawFrames.CompleteAdding();
                // An unbounded wait, so all queued frames are written before the header is
                // rewritten.
                worker.Wait();
                if (header != null)
                {
                    _writer.WriteRawHeader(header.CreateHeader());
                }

                Close();
                // The count is held in memory, so it can still be read after the stream is closed.
                return _writer.LineCount;
            }
        }

        public RawFileFrameWriter(string file, BandCount bandCount, LineWidth lineWidth, DataSize dataSize,
            SKRect? boundingBox = null)
        {
            _lineCount = 0;
            _boundingBox = boundingBox;

            Directory.GetParent(file).Create();
            _fileStream = new FileStream(file, FileMode.Create, FileAccess.Write);

            _byteBuffer = _boundingBox != null
                ? new byte[(int)boundingBox.Value.Width * bandCount.Value * (int)dataSize]
                : new byte[lineWidth.Value * bandCount.Value * (int)dataSize];
        }

        public RawFileFrameWriter(string file, RawHeader rawHeader, SKRect? boundingBox = null) : this(file,
            rawHeader.BandCount, rawHeader.LineWidth, rawHeader.DataSize, boundingBox)
        {
        }

        public void WriteFrames(List<RawFrame> frames)
        {
            foreach (RawFrame frame in frames)
            {
                WriteFrame(frame);
            }
        }

        public void WriteFrame(Frame frame)
        {
            if (_boundingBox != null)
            {
                // For each row, copies the cropped span starting at Left within that row, then
                // advances a full source row and one cropped row in the buffer. With d bytes per
                // value, 100 columns, Left 10 and Width 20, row 0 copies from byte 10d and row 1
                // from 110d, into buffer offsets 0 and 20d.
                int begin = (int)(_boundingBox.Value.Left * (int)frame.DataType);
                int bytesToCopy = (int)_boundingBox.Value.Width * (int)frame.DataType;
                int bytesInFrame = frame.Columns.Value * (int)frame.DataType;
                int index = 0;
                for (int chunk = 0; chunk < frame.Rows.Value; ++chunk)
                {
                    frame.CopyToBuffer(_byteBuffer, begin, index, bytesToCopy);
                    begin += bytesInFrame;
                    index += bytesToCopy;
                }
            }
            else
            {
                frame.CopyToBuffer(_byteBuffer, 0, 0, _byteBuffer.Length);
            }
            _fileStream.Write(_byteBuffer);
            ++_lineCount;
        }

        public void WriteRawHeader(byte[] header)
        {
            // An empty header leaves the file and stream position untouched.
            if (header.Length > 0)
            {
                // Overwrites the start of the file and leaves the position just after the header,
                // so later frames are written from there.
                _fileStream.Seek(0, SeekOrigin.Begin);
                _fileStream.Write(header);
            }
        }
        public FrameCount LineCount => new FrameCount(_lineCount);

        public void Dispose()
        {
            _fileStream.Close();
        }
    }
}
