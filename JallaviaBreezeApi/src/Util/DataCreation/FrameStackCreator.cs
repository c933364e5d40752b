/*
 * Builds RtFrameStack objects around a single frame or a single model frame. The raw, reflectance
 * and absorbance slots are filled either with one given frame or with fresh frames sized like the
 * model frame.
 */
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.DataCreation;

public class FrameStackCreator
{
    /// <summary>
    /// Pack a real time frame into a specific frame stack, used as raw, reflectance, absorbance and current frame.
    /// </summary>
    /// <param name="specificRawRefAndAbsRealtimeFrame"></param>
    public static RtFrameStack FrameStackWith_SpecificRawRefAndAbsFrame(RtFrame specificRawRefAndAbsRealtimeFrame)
    {
        // One instance fills all four slots, so a change to any slot's frame shows in the others.
        return new RtFrameStack(null)
        {
            RawFrame = specificRawRefAndAbsRealtimeFrame,
            ReflectanceFrame = specificRawRefAndAbsRealtimeFrame,
            AbsorbanceFrame = specificRawRefAndAbsRealtimeFrame,
            Frame = specificRawRefAndAbsRealtimeFrame
        };
    }

    public static RtFrameStack FrameStackWith_EmptyRawRefAndAbs_SpecificModelFrame(RtModelFrame specificModelFrame)
    {
        // The Frame slot is not set here; the model frame is attached through AddModelFrame
        // instead.
        RtFrameStack returnFrame = new RtFrameStack(null);

        BandCount rows = specificModelFrame.Rows;
        LineWidth columns = specificModelFrame.Columns;
        BandNames bandNames = specificModelFrame.BandNames;

        // Three separate frames are created, so unlike the other two methods these slots do not
        // share an instance.
        returnFrame.RawFrame = new RtFrame(rows, columns, bandNames, 1);
        returnFrame.ReflectanceFrame = new RtFrame(rows, columns, bandNames, 1);
        returnFrame.AbsorbanceFrame = new RtFrame(rows, columns, bandNames, 1);
        returnFrame.AddModelFrame(specificModelFrame);
        return returnFrame;
    }

    public static RtFrameStack FrameStackWith_EmptyRawRefAndAbsFrame_NoModelFrames(BandCount bandCount, LineWidth frameColumns, BandNames bandNames)
    {
        // The new frame is shared by all four slots, as in the method it delegates to.
        return FrameStackWith_SpecificRawRefAndAbsFrame(new RtFrame(bandCount, frameColumns, bandNames, 1));
    }
}
