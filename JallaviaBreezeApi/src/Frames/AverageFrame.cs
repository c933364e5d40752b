using System.Collections.Generic;

namespace Jallavia.Breeze.Api.Frames
{
    /// <summary>
    /// The pixel-wise mean of frames of one size, e.g. of the frames of a reference.
    /// </summary>
    public class AverageFrame : FloatFrame
    {
        public AverageFrame(List<RawFrame> frames) : base(frames[0].Rows, frames[0].Columns, frames[0].BandNames)
        {
            foreach (var frame in frames)
            {
                for (int i = 0; i < OrigLine.Length; i++)
                {
                    OrigLine[i] += frame[i];
                }
            }
            for (int i = 0; i < OrigLine.Length; i++)
            {
                OrigLine[i] /= frames.Count;
            }
        }
    }
}
