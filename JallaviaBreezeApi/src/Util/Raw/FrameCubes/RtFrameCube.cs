/*
 * Fixes the cube to float data and builds every line as an RtFrame that carries the given block
 * count.
 */
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw.FrameCubes;

public class RtFrameCube : FrameCube<RtFrame>
{
    private readonly int _blocks;

    public RtFrameCube(
        BandCount bands,
        LineWidth width,
        FrameCount lines,
        int blocks = 1)
        : base(bands, width, lines, DataSize.Float)
    {
        _blocks = blocks;

        // Must follow the _blocks assignment, because CreateFrame reads it.
        CreateFrames();
    }

    protected override RtFrame CreateFrame(BandCount bands, LineWidth width, BandNames bandNames)
    {
        return new RtFrame(bands, width, bandNames, _blocks);
    }
}
