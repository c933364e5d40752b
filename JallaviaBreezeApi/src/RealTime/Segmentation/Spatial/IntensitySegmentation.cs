using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Keeps the pixels whose mean intensity over the bands of the reference (or raw) frame lies
/// between "min" and "max"; their connected areas become the objects.
/// </summary>
public class IntensitySegmentation : AbstractHolderSegmentation
{
    private readonly NumberParameter _minParameter;
    private readonly NumberParameter _maxParameter;

    public IntensitySegmentation(AbstractSegmentationInfo info) : base(info, 50)
    {
        AddParameter(_minParameter = new NumberParameter("min", 0.1));
        AddParameter(_maxParameter = new NumberParameter("max", 1));
        AddOutput("value");
    }

    public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        return frameStack.ReferenceOrRawFrame;
    }

    public override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
    {
        var value = Value(mf, i);
        return value >= _minParameter.GetValueFloat() && value <= _maxParameter.GetValueFloat();
    }

    /// <summary>
    /// The value compared with min and max: the pixel's mean over the bands.
    /// </summary>
    protected virtual float Value(RtFrame frame, int i)
    {
        var bands = frame.Rows.Value;
        float sum = 0;
        for (var w = 0; w < bands; w++)
        {
            sum += frame[w, i];
        }
        return sum / bands;
    }

    public class IntensitySegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new IntensitySegmentation(this);
        public override string Name => "IntensitySegmentation";
    }
}
