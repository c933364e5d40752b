/*
 * Builds and combines raw frames for reference calibration. The two list methods pair frames from
 * their inputs and pass each pair to Add or Subtract, which check sizes with ValidateSize and
 * write into a new float frame made by CreateFrame. CreateFrame maps a DataSize to a frame class,
 * and From(int) maps bytes per pixel back to a DataSize. CreateREMatrix uses both to decode a
 * camera's Base64 matrix through a frame into a FloatMatrix. The remaining helpers walk a frame
 * cell by cell to copy, average or scale it.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Frames
{
    public static class RawHelper
    {
        //Returns a list to allow 2x2 binning functionality
        public static List<RawFrame> CreateWhiteFromDarkAndIntensity(List<RawFrame> darkReferences, List<RawFrame> whiteIntensity, float factor)
        {
            // The result holds one frame per white intensity frame, so an empty intensity list
            // gives an empty list.
            List<RawFrame> whiteReferenceFrame = new List<RawFrame>();

            for (int i = 0; i < whiteIntensity.Count; i++)
            {
                //Last dark reference frame will be repeated if there are more white intensity frames
                var currentWhiteIntensity = whiteIntensity[i];
                // The modulo cycles through the dark list, e.g. two darks and five intensities use
                // darks 0, 1, 0, 1, 0. An empty dark list with any intensity frames makes the
                // modulo throw DivideByZeroException.
                var currentDarkReference = darkReferences[i % darkReferences.Count];

                // Each result pixel is dark + intensity * factor, stored in a new float frame.
                whiteReferenceFrame.Add(Add(currentDarkReference, currentWhiteIntensity, factor));
            }

            return whiteReferenceFrame;
        }

        public static List<RawFrame> CreateWhiteIntensityFromWhiteAndDark(List<RawFrame> whiteReferences, List<RawFrame> darkReferences, RtReferenceTarget referenceTarget = null)
        {
            List<RawFrame> whiteIntensityFrame = new List<RawFrame>();

            for (int i = 0; i < whiteReferences.Count; i++)
            {
                //Last dark reference frame will be repeated if there are more white reference frames
                var currentWhiteReference = whiteReferences[i];
                // Dark frames are cycled the same way as above, and an empty dark list throws here
                // too.
                var currentDarkReference = darkReferences[i % darkReferences.Count];

                whiteIntensityFrame.Add(Subtract(currentWhiteReference, currentDarkReference, referenceTarget));
            }

            return whiteIntensityFrame;
        }

        /// <summary>
        /// Only short and float frames receive multiCameraImageWidth; byte and double frames are
        /// built without it.
        /// </summary>
        public static RawFrame CreateFrame(DataSize dataSize, BandCount bandCount, LineWidth lineWidth, BandNames bandNames, int multiCameraImageWidth = 0)
        {
            RawFrame frame;
            switch (dataSize)
            {
                case DataSize.UINT8:
                    frame = new ByteFrame(bandCount, lineWidth, bandNames);
                    break;

                case DataSize.UINT16:
                    frame = new ShortFrame(bandCount, lineWidth, bandNames, multiCameraImageWidth);
                    break;

                case DataSize.UINT32:
                    frame = new FloatFrame(bandCount, lineWidth, bandNames, multiCameraImageWidth);
                    break;

                case DataSize.UINT64:
                    frame = new DoubleFrame(bandCount, lineWidth, bandNames);
                    break;

                default:
                    throw new Exception("Cannot create frame with data size " + dataSize.ToString());
            }

            return frame;
        }

        public static RawFrame Add(RawFrame darkFrame, RawFrame intensityFrame, float factor)
        {
            ValidateSize(darkFrame, intensityFrame);
            // The result is always a float frame, whatever the input types are.
            RawFrame frame = CreateFrame(DataSize.UINT32, darkFrame.Rows, darkFrame.Columns, darkFrame.BandNames);

            int max = MaxValue(frame.DataType);
            int frameSize = darkFrame.FrameSize;
            // The flat indexer walks FrameSize pixels. ValidateSize has already made both inputs
            // the same shape.
            for (int i = 0; i < frameSize; i++)
            {
                var value = darkFrame[i] + intensityFrame[i] * factor;
                // Clamps to int.MaxValue, the float-frame maximum, before narrowing to float.
                frame[i] = (float)Math.Min(value, max);
            }
            return frame;
        }

        //RawFrames with different DataSize
        public static RawFrame Subtract(RawFrame whiteFrame, RawFrame darkFrame, RtReferenceTarget referenceTarget)
        {
            ValidateSize(whiteFrame, darkFrame);
            RawFrame frame = CreateFrame(DataSize.UINT32, whiteFrame.Rows, whiteFrame.Columns, whiteFrame.BandNames);

            // Without a target, values stays null and the plain difference is used.
            float[] values = null;
            if (referenceTarget != null)
            {
                values = referenceTarget.Values;
            }
            
            // Columns form the outer loop and rows the inner one. Each cell is independent, so the
            // order does not change the result.
            for (int p = 0; p < whiteFrame.Columns.Value; p++)
            {
                for (int w = 0; w < whiteFrame.Rows.Value; w++)
                {
                    float value = whiteFrame[w, p];
                    if (values != null)
                    {
                        // values needs an entry for every row; a zero entry yields infinity.
                        value /= values[w];
                    }
                    // Negative results become 0, e.g. white 90 against dark 100 gives 0, while
                    // white 200 over target value 2 minus dark 40 gives 60.
                    frame[w, p] = Math.Max(value - darkFrame[w, p], 0);
                }
            }
            return frame;
        }


        /// <summary>
        /// Rows are checked before columns, and the first mismatch throws. DataType is not
        /// compared, so frames of different pixel types may be combined.
        /// </summary>
        private static void ValidateSize(RawFrame frame1, RawFrame frame2)
        {
            if (frame1.Rows.Value != frame2.Rows.Value)
            {
                throw new Exception($"Frames have different no of rows: {frame1.Rows.Value} != {frame2.Rows.Value}");
            }
            if (frame1.Columns.Value != frame2.Columns.Value)
            {
                throw new Exception($"Frames have different no of columns: {frame1.Columns.Value} != {frame2.Columns.Value}");
            }
        }

        /// <summary>
        /// UINT32 and UINT64 both fall through to int.MaxValue.
        /// </summary>
        public static int MaxValue(Hardware.Device.Devices.Cameras.DataSize dataSize)
        {
            return dataSize switch
            {
                DataSize.UINT8 => 255,
                DataSize.UINT16 => 65535,
                _ => int.MaxValue,
            };
        }

        public static FloatFrame CreateFromValue(RawHeader header, float value)
        {
            // The cast holds because CreateFrame returns a FloatFrame for UINT32.
            var fileFrame = (FloatFrame)CreateFrame(DataSize.UINT32, header.BandCount, header.LineWidth, header.BandNames);
            Array.Fill(fileFrame.OrigLine, value);
            return fileFrame;
        }

        // Converting a byte array recieved from the camera to a matrix
        public static FloatMatrix CreateREMatrix(Camera camera)
        {
            var header = camera.ReMatrix;
            // A null or empty ReMatrix makes the method return null.
            if (!string.IsNullOrEmpty(header))
            {
                byte[] array = Convert.FromBase64String(header);
                BandCount bandCount = new BandCount(camera.ImageHeight);
                LineWidth lineWidth = new LineWidth(camera.ImageWidth);
                // size counts pixels, not bytes.
                int size = bandCount.Value * lineWidth.Value;
                // The frame gets a single band name, "1", whatever the image height is.
                BandNames bandNames = new BandNames(["1"]);
                // Bytes per pixel come from the payload length divided by the pixel count, e.g.
                // 2,097,152 bytes over 1024x512 pixels gives 4, which is UINT32. Other ratios
                // throw.
                var pixelUnit = From(array.Length / size);
                // The division is integer, so a payload a few bytes over a multiple still maps.
                // For example, 2,097,155 bytes over 524,288 pixels gives 4.
                var rawframe = RawHelper.CreateFrame(pixelUnit, bandCount, lineWidth, bandNames);
                var buffer = new DataBuffer(ref array);
                var pixelLine = new PixelLineWithTimestamp(buffer);

                // The frame parses the decoded bytes using the camera's interleave and byte order.
                rawframe.CopyFromBuffer(pixelLine, camera.Interleave, camera.ByteOrder);
                var matrix = new FloatMatrix(bandCount.Value, lineWidth.Value);

                // Reading through the frame's indexer turns any pixel type into floats in the
                // matrix.
                Copy(rawframe, matrix);

                // Only the simulator camera's matrix is scaled so that its mean becomes 1.
                if (camera.GetName.Equals("Jallavia Simulator Camera"))
                {
                    // Dividing by the mean sets it to 1, e.g. a mean of 0.5 multiplies every cell
                    // by 2.
                    matrix.Muli((float)(1 / matrix.Mean()));    //Normalize whiteReference when using Simulator Camera
                }

                return matrix;
            }
            return null;
        }

        public static void Copy(RawFrame src, FloatMatrix dest)
        {
            // Loop names are swapped against their use: w runs over columns and p over rows.
            for (int w = 0; w < src.Columns.Value; w++)
                for (int p = 0; p < src.Rows.Value; p++)
                    dest[p, w] = src[p, w];
        }

        /// <summary>
        /// The sum is kept as a double. A frame with zero pixels gives 0 / 0, which is NaN.
        /// </summary>
        public static double Mean(RawFrame frame)
        {
            double sum = 0;
            for (int w = 0; w < frame.Columns.Value; w++)
                for (int p = 0; p < frame.Rows.Value; p++)
                    sum += frame[p, w];

            return sum / frame.FrameSize;
        }

        /// <summary>
        /// Changes the given frame in place through its indexer.
        /// </summary>
        public static void Mult(RawFrame frame, float scalar)
        {
            for (int w = 0; w < frame.Columns.Value; w++)
                for (int p = 0; p < frame.Rows.Value; p++)
                    frame[p, w] *= scalar;
        }

        /// <summary>
        /// Turns the byte sizes 1, 2, 4 and 8 back into the DataSize values that CreateFrame
        /// accepts.
        /// </summary>
        public static DataSize From(int dataTypeSize)
        {
            return dataTypeSize switch
            {
                1 => DataSize.UINT8,
                2 => DataSize.UINT16,
                4 => DataSize.UINT32,
                8 => DataSize.UINT64,
                _ => throw new Exception($"Unsupported data size: {dataTypeSize}"),
            };
        }
    }
}
