using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.Raw;

namespace Jallavia.Breeze.Api.Util.Measure;

public abstract partial class SpectralReference
{
    public partial class DarkReference
    {
        /// <summary>
        /// The dark reference of a measurement keeps the measurement's device header, whose
        /// background can stand in for the dark frames.
        /// </summary>
        public DarkReference(RawFile rawFile, Measurement? measurement) : this(rawFile)
        {
            ZalneTiaHeader = measurement?.ZalneTiaHeader;
        }
    }
}
