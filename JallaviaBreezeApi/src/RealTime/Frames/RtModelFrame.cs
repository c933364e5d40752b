using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// The output of one analyse's model for a line, one row per band name; frame stacks find it by
/// the analyse uid.
/// </summary>
public partial class RtModelFrame : RtFrame
{
    public enum ModelFrameType
    {
        /// <summary>Row 0 holds the class of each pixel.</summary>
        Classification,
        /// <summary>One row per predicted variable.</summary>
        Quantification,
        /// <summary>Row 0 holds the class and row 1 its quantity.</summary>
        ITC
    }

    public RtModelFrame(string uid, BandNames bandNames, LineWidth columns, int blocks, ModelFrameType type)
        : base(bandNames.ToBandCount(), columns, bandNames, blocks)
    {
        Uid = uid;
        Type = type;
    }

    public string Uid { get; }

    public ModelFrameType Type { get; }
}
