/*
 * Turns an ICamera's settings into a ZalneTiaHeader and converts raw byte arrays into float frames
 * and matrices using the camera's band count, width, interleave and byte order. CreateHeader uses
 * CreateREMatrix, which decodes a base64 matrix through CreateFloatMatrix and CreateFloatFrame.
 * Normalize and ToBytes are standalone byte conversions.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using System;

namespace Jallavia.Breeze.Runtime.SimulatedCamera
{
    /// <summary>
    /// Builds ZalneTia header values and float frames from an ICamera's settings for the simulator.
    /// </summary>
    public class SimulatorCameraHelper
    {
        public static ZalneTiaHeader CreateHeader(ICamera camera, BadPixels badPixels = null)
        {
            // ImageHeight is passed as the band dimension and ImageWidth as the spatial one,
            // matching how the simulator reads frames.
            var header = new ZalneTiaHeader((uint)camera.ImageHeight, (uint)camera.ImageWidth, 0)
            {
                serialNumber = (uint)camera.SerialNo.ToNumberInt(),
                ID = camera.GetCameraType,
                dw = 1,

                SF = 0.0513,
                integrationtime = (uint)camera.IntegrationTime,
                frameperiod = (uint)(new FrameRate(camera.FrameRate)).FramePeriodFloat(),
                pixelSizeX = 0.000443d,
                pixelSizeY = 0.000398d,
                scalingFactor = 0d,
                apertureSize = 0.004815d,
                bitshift = 0,
                imageFormat = 0,
                shutter = 1,
            };

            var dataIgnoreValue = camera.DataIgnoreValue;
            // The header's ignore value is set only when the camera reports an int.
            if (dataIgnoreValue is int val) header.data_ignore_value = val;
            var bands = camera.RgbBands.Split(";");
            // Default RGB bands are copied only when the string has exactly three
            // semicolon-separated entries; otherwise the header keeps its own values.
            if (bands.Length == 3)
            {
                header.defaultR = (uint)bands[0].ToNumberInt();
                header.defaultG = (uint)bands[1].ToNumberInt();
                header.defaultB = (uint)bands[2].ToNumberInt();
            }

            // The cast with ! throws if the camera reports no temperature.
            header.temperature = header.temperature_calibration = (double)camera.Temperature!;

            // One entry per band, all set to 0.4.
            header.QE = new double[camera.ImageHeight];
            Array.Fill(header.QE, 0.4);

            var wavelengths = camera.Wavelengths.Split(";");
            // Writes one entry per semicolon-separated wavelength, so spectralCalib must be at
            // least that long.
            for (var i = 0; i < wavelengths.Length; i++)
            {
                header.spectralCalib[i] = wavelengths[i].ToNumber();
            }

            var floatMatrix = CreateREMatrix(camera);

            if (floatMatrix != null)
            {
                // Flattened row by row; for example, in a 2 by 3 matrix the element at row 1,
                // column 2 lands at index 1 * 3 + 2 = 5.
                header.RE = new double[floatMatrix.MatrixArea];
                var j = 0;
                for (var row = 0; row < floatMatrix.Rows; row++)
                {
                    for (var col = 0; col < floatMatrix.Columns; col++)
                    {
                        header.RE[j++] = floatMatrix[row, col];
                    }
                }
            }

            if (badPixels != null)
            {
                header.nobp = badPixels.Count;
                header.badPixels = badPixels.ToBadPixelArray((int)header.spatialSize);
            }

            header.temperature_start = (double)camera.Temperature!;
            header.acquisition_date = ZalneTiaHeader.Hyspexdate_t.Now;
            header.acquisition_starttime = ZalneTiaHeader.Hyspextime_t.Now;

            return header;
        }

        public static FloatFrame CreateFloatFrame(ICamera camera, byte[] byteArray)
        {
            var bandCount = new BandCount(camera.ImageHeight);
            var lineWidth = new LineWidth(camera.ImageWidth);
            var pixelSize = bandCount.Value * lineWidth.Value;
            // Frame count is the array length divided by bands times width; for example, 2 bands
            // by 4 pixels and a 32-element array give 4 frames.
            var frames = byteArray.Length / pixelSize;
            var rawFrame = RawHelper.CreateFrame(RawHelper.From(frames), bandCount, lineWidth, new BandNames("1"), 0);
            var pixelLine = new PixelLineWithTimestamp(new DataBuffer(ref byteArray));
            rawFrame.CopyFromBuffer(pixelLine, camera.Interleave, camera.ByteOrder);
            return FloatFrame.From(rawFrame);
        }

        public static FloatMatrix CreateFloatMatrix(ICamera camera, byte[] byteArray)
        {
            var floatFrame = CreateFloatFrame(camera, byteArray);
            var matrix = new FloatMatrix(floatFrame.Rows.Value, floatFrame.Columns.Value);
            RawHelper.Copy(floatFrame, matrix);
            return matrix;
        }

        public static FloatMatrix CreateREMatrix(ICamera camera)
        {
            var re = camera.ReMatrix;

            if (!string.IsNullOrEmpty(re))
            {
                // The camera's matrix is a base64 string laid out like camera frame data; an empty
                // or null string yields no matrix.
                var byteArray = Convert.FromBase64String(re);
                return CreateFloatMatrix(camera, byteArray);
            }

            return null;
        }

        public static byte[] Normalize(ICamera camera, byte[] byteArray)
        {
            var floatFrame = CreateFloatFrame(camera, byteArray);
            var mean = RawHelper.Mean(floatFrame);
            // Scales every value by the reciprocal of the mean so the result averages 1; for
            // example, a mean of 250 gives a factor of 0.004.
            var factor = (float)(1d / mean);
            RawHelper.Mult(floatFrame, factor);
            return floatFrame.ToByteArray();
        }

        public static byte[] ToBytes(double[] doubles)
        {
            var byteArray = new byte[doubles.Length * sizeof(double)];
            // Copies the doubles' raw memory, 8 bytes each in the machine's byte order; for
            // example, 3 doubles give 24 bytes.
            Buffer.BlockCopy(doubles, 0, byteArray, 0, byteArray.Length);
            return byteArray;
        }
    }
}
