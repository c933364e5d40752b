/*
 * Reads frames from a raw file one at a time or in chunks, optionally keeping only selected bands
 * of BIL data and multiplying samples by a scaling factor from the header. Initialize opens the
 * stream past the header and precomputes byte sizes; NextFrame reads the frame at _currentFrame
 * and advances it, relying on the stream position left by earlier reads when it reads a whole
 * frame sequentially. NextChunks calls NextFrame up to _chunks times and, when scaling exists,
 * returns float frames holding the scaled values. With reuseFrame, each chunk slot returns the
 * same frame object on every call. The static iterators wrap construction, the chunk loop and
 * disposal.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using FloatFrame = Jallavia.Breeze.Api.Frames.FloatFrame;

namespace Jallavia.Breeze.Api.Util.Raw;

public class FrameIterator : IDisposable
{
    private FileStream                _fs;
    private readonly RawHeader _header;
    /// <summary>
    /// Number of frames per NextChunks call and number of preallocated frame slots.
    /// </summary>
    private readonly int       _chunks;
    /// <summary>
    /// Band indices to keep; applied only when the data is BIL.
    /// </summary>
    private readonly int[]     _bands;
    /// <summary>
    /// Added to the frame number stamped on each frame; it does not move the read position.
    /// </summary>
    private readonly long      _frameOffset;
    /// <summary>
    /// When true, frames are preallocated per slot and refilled on each read; when false, each read
    /// creates a new frame.
    /// </summary>
    private readonly bool      _reuseFrame;

    private int                             _currentFrame;
    private Breeze.Api.Frames.RawFrame[]           _rawFrames;
    private Breeze.Api.Frames.FloatFrame[]         _rawScalingFrames;
    private int                             _bufferSize;
    private byte[]                          _readBuffer;

    // Optimizations
    private int _frameCountValue;
    private int _bandCountValue;
    private int _lineWidthDataSize;
    private int _frameSize; // frame size is a calculated value
    private int _bandSize;
    private int _dataSizeValue;
    private BandCount _bandCount;
    private float? _scaling;

    private readonly string _file;
    private long            _headerOffset;
    private DataSize        _dataSize;
    private BandNames       _bandNames;
    private Interleave      _interleave;
    private ByteOrder       _byteOrder;

    public FrameIterator(string file, RawHeader header, int chunks = 1, int[] bands = null, long frameOffset = 0, bool reuseFrame = true)
    {
        _file        = file;
        _header      = header;
        _chunks      = chunks;
        _bands       = bands;
        _frameOffset = frameOffset;
        _reuseFrame  = reuseFrame;

        _currentFrame = 0;

        Initialize();
    }

    private void Initialize()
    {
        _headerOffset = _header.HeaderOffset;
        _fs = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.Read)
        {
            Position = _headerOffset 
        };

        _bandCount         = _header.BandCount;
        LineWidth lineWidth = _header.LineWidth;
        _dataSize          = _header.DataSize;
        _bandCountValue    = _bandCount.Value;
        int lineWidthValue = lineWidth.Value;
        _bandNames         = _header.BandNames;
        _interleave        = _header.Interleave;
        _byteOrder         = _header.ByteOrder;
        _dataSizeValue     = (int)_dataSize;
        _frameCountValue   = _header.FrameCount.Value;
        _scaling           = _header.GetScaling();
        // Precalculate the calculation expensive values
        _lineWidthDataSize  = lineWidthValue * _dataSizeValue;
        // Bytes per full frame: with a line width of 640 and 2 bytes per sample a line is 1280
        // bytes, and 100 bands give 128000 bytes.
        _frameSize          = _bandCountValue * _lineWidthDataSize;
        _bandSize           = _lineWidthDataSize; // band size is the same size as a linewidth
        
        _rawFrames = new Breeze.Api.Frames.RawFrame[_chunks];
        _rawScalingFrames = new FloatFrame[_chunks];
        // Defaults to the full frame; band selection on BIL data shrinks it below.
        _bufferSize = _frameSize; 

        if (_bands != null)
        {
            // For other interleaves _bands leaves the band count, names and buffer size unchanged.
            if (_header.Interleave.Equals(Interleave.BIL))
            {
                _bandCount = new BandCount(_bands.Length);
                _bandCountValue = _bands.Length;
                _bandNames = _bandNames.GetPart(_bands);
                // Three selected bands of 1280-byte lines give a 3840-byte buffer, while
                // _frameSize stays the full frame size for seeking.
                _bufferSize = _bandCountValue * _lineWidthDataSize;
            }
        }

        for (var i = 0; i < _chunks; i++)
        {
            // Slots stay null when frames are not reused, so NextFrame creates a frame on each
            // call.
            _rawFrames[i] = _reuseFrame ? RawHelper.CreateFrame(_dataSize, _bandCount, lineWidth, _bandNames) : null;

            if (_scaling.HasValue && _reuseFrame)
            {
                // Scaled frames are always float, whatever the source data size.
                _rawScalingFrames[i] = (FloatFrame) RawHelper.CreateFrame(DataSize.Float, _bandCount, lineWidth, _bandNames);
            }
        }

        // Holds one band line; only the BSQ path reads into it.
        _readBuffer = new byte[_bandSize];
    }

    public int CurrentFrame => _currentFrame;

    /// <summary>
    /// The next frame read is the given one.
    /// </summary>
    public void SeekToFrame(int frame)
    {
        _currentFrame = frame;
        // Uses the full _frameSize even with band selection, because the file always stores every
        // band; frame 5 with a 512-byte header and 128000-byte frames lands at byte 640512.
        _fs.Position = _headerOffset + (long)frame * _frameSize;
    }

    public Breeze.Api.Frames.RawFrame ReadFrameAt(int frame)
    {
        SeekToFrame(frame);
        // Reads into chunk slot 0.
        return NextFrame();
    }

    public bool HasMoreFrames()
    {
        // Becomes false once every frame has been read or a seek went past the last frame.
        return _currentFrame < _frameCountValue;
    }

    public List<Breeze.Api.Frames.RawFrame> NextChunks()
    {
        var list = new List<Breeze.Api.Frames.RawFrame>();
        
        // Get chunk of raw frames
        for (var i = 0; i < _chunks; i++)
        {
            // With 10 frames and 4 chunks, the calls return 4, 4 and then 2 frames.
            if (_currentFrame >= _frameCountValue) // This scenario can happen when chunk units doesn't exactly fit into the frame count
                break;
            
            list.Add(NextFrame(i));
        }
        
        // Do scaling
        if (_scaling.HasValue)
        {
            var scalingList = new List<Breeze.Api.Frames.RawFrame>();
            var scaling = _scaling.Value;
            
            for (int i = 0; i < list.Count; i++)
            { 
                var frame = list[i];

                // Without preallocated scaling frames, a new float frame is created for each
                // scaled frame.
                var newFrame = _rawScalingFrames[i] ?? (FloatFrame) RawHelper.CreateFrame(DataSize.Float, _bandCount, _header.LineWidth, _bandNames);

                var destLine = newFrame.OrigLine;

                var j = 0;
                // The loop bound comes from the source frame's FrameSize, and each indexed value
                // is multiplied by the scaling factor.
                var data = frame.FrameSize;
                
                for (; j < data; j++)
                {
                    destLine[j] = frame[j] * scaling;
                }

                scalingList.Add(newFrame);
            }
            
            return scalingList;
        }

        return list;
    }

    public Breeze.Api.Frames.RawFrame NextFrame(int c = 0)
    {
        // c selects a slot and must be below _chunks.
        var ret = _rawFrames[c] ?? RawHelper.CreateFrame(_dataSize, _bandCount, _header.LineWidth, _bandNames);
        
        // Re use existing buffer
        if (ret.PixelLine.PixelData == null)
        {
            var newData = new byte[_bufferSize];
            ret.PixelLine.PixelData = new DataBuffer(ref newData);
        }

        var binaryData = ret.PixelLine.PixelData.Data;
        
        // Insert data into frame (and interleave to bsq if needed)
        if (_interleave.Equals(Interleave.BSQ))
        {
            for (var i = 0; i < _bandCountValue; i++)
            {
                // BSQ stores one band for all frames before the next band, so band i of frame f
                // sits at header + (i × frameCount + f) × line bytes; band 2 of frame 3 in a
                // 10-frame file with 1280-byte lines is at header + 23 × 1280.
                var offset = _headerOffset + (long)(i * _frameCountValue + _currentFrame) * _lineWidthDataSize;
                _fs.Seek(offset, SeekOrigin.Begin);
                _fs.ReadExactly(_readBuffer, 0, _bandSize);

                // Band i goes to slot i of the frame buffer, giving one line per band, which is
                // why the frame is then treated as BIL.
                Buffer.BlockCopy(_readBuffer, 0, binaryData, i * _bandSize, _bandSize);
            }

            // Fix interleaving for scripting access, set interleave to BIL
            ret.CopyFromBuffer(ret.PixelLine, Interleave.BIL, _byteOrder);
        }
        else
        {
            // A sequential read that depends on the stream already sitting at the start of this
            // frame, as left by Initialize, SeekToFrame or the previous whole-frame read.
            if (_bands == null || !_interleave.Equals(Interleave.BIL))
            {
                _fs.ReadExactly(binaryData, 0, binaryData.Length);
            }
            else
            {
                var k = 0;
                var offset = _headerOffset + (long)_currentFrame * _frameSize;

                for (var i = 0; i < _bands.Length; i++)
                {
                    // In BIL a band's line starts at band index × line bytes within the frame.
                    var bandOffset = _bands[i] * _bandSize;
                    _fs.Seek(offset + bandOffset, SeekOrigin.Begin);
                    // k advances by one line per band, so the selected bands are packed in the
                    // order given in _bands.
                    _fs.ReadExactly(binaryData, k, _bandSize);
                    k += _bandSize;
                }
            }

            ret.CopyFromBuffer(ret.PixelLine, _interleave, _byteOrder);
        }

        // Stamps the frame offset plus the index within the file.
        ret.PixelLine.FrameNumber = _frameOffset + _currentFrame;
        ret.PixelLine.InTime = PrecisionTime.UtcTicks;
        ret.PixelLine.PixelData.SetData(ref binaryData);

        // Advanced after the read so HasMoreFrames and the next read see the new position.
        _currentFrame++;

        return ret;
    }

    public void Dispose()
    {
        _fs.Dispose();
    }
    
    /// <summary>
    /// Lazy: the file opens on the first MoveNext and is disposed when enumeration finishes or the
    /// enumerator is disposed.
    /// </summary>
    public static IEnumerable<List<Breeze.Api.Frames.RawFrame>> ReadFramesIterator(string file, RawHeader header, int chunks = 1, int[] bands = null, long frameOffset = 0, bool reuseFrame = true)
    {
        using (var frameIterator = new FrameIterator(file, header, chunks, bands, frameOffset, reuseFrame))
        {
            while (frameIterator.HasMoreFrames())
            {
                yield return frameIterator.NextChunks();
            }
        }
    }

    /// <summary>
    /// The frames one by one instead of in chunks.
    /// </summary>
    public static IEnumerable<Breeze.Api.Frames.RawFrame> SingleReadFramesIterator(string file, RawHeader header, int[] bands = null, long frameOffset = 0, bool reuseFrame = true)
    {
        // A chunk size of 1 makes each chunk hold at most one frame.
        foreach (var chunk in ReadFramesIterator(file, header, 1, bands, frameOffset, reuseFrame))
        {
            foreach (var frame in chunk)
            {
                yield return frame;
            }
        }
    }
}
