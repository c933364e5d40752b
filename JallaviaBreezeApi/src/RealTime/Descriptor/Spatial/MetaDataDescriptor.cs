/*
 * Reports metadata of the current measurement as one output per MetaData member, using the enum's
 * declaration order for both the output names and the values. Every value except file size is read
 * from the measurement's metadata properties by member name; file size comes from the raw file on
 * disk.
 */
using System;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
public sealed class MetaDataDescriptor : AbstractDescriptor
{
        public MetaDataDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            foreach (var m in Enum.GetValues(typeof(MetaData)))
            {
                AddOutput(m.ToString());
            }
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject obj)
        {
            // Without a measurement there are no values, and null is returned instead of an array.
            var measurement = framesAndRefs.Measurement;
            if (measurement != null)
            {
                var md = measurement.MetaDataProperties;
                // FileInfo.Length throws if the raw file does not exist.
                var fi = new System.IO.FileInfo(measurement.RawFile.File);
                var rs = Enum.GetValues(typeof(MetaData));
                var arr = new float[rs.Length];
                var i = 0;
                foreach (var m in rs)
                {
                    if (m.Equals(MetaData.FileSize))
                    {
                        // Bytes are divided by 1e6, so a 2,500,000-byte file gives 2.5.
                        arr[i++] = (float)(fi.Length / 1e6);
                    } else
                    {
                        // Looked up by the member's name, with 0 passed as the second argument.
                        arr[i++] = md.GetNumberFloat(m.ToString(), 0);
                    }                    
                }
                return arr;
            }
            return null;
        }

        private enum MetaData
        {
            Frames, MaxSignal, FrameRate, Wavelength, IntegrationTime, 
            Length, PixelsPerLine, FieldOfView, Resolution, Speed, 
            DroppedFrames, FileSize
        }

        public class MetaDataDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new MetaDataDescriptor(this);
            }

            public override string Name => "MetaDataValues";
        }
}
