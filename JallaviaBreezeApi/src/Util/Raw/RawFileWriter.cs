/*
 * Writes a list of frames to a binary .raw file and a matching text .hdr file in one folder, and
 * returns a CachedRawFile holding the frames, the header and the raw path. The first overload
 * builds a RawHeader from the first frame's shape. The second picks band names and can append a
 * data ignore value. Both end in the third overload, which writes the bytes and saves the header.
 * CreateDefaultDescription builds the description text that UpdateDefaultDescription stores into
 * an existing header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;
using Type = System.Type;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public static class RawFileWriter
    {
        /// <summary>
        /// The header's shape and data type come from frames[0] only, and the other frames are not
        /// checked against it.
        /// </summary>
        public static CachedRawFile WriteFramesAndHeader(string folder, string name, List<RawFrame> frames,
            BandNames bandNames, RgbBands rgbBands,
            String description, SKRect? boundingBox = null, RtReferenceTarget referenceTarget = null,
            long headerOffset = 0, ZalneTiaHeader zalneTiaHeader = null)
        {
            // An empty list leaves no first frame to take the shape from, so it is rejected before
            // any file is touched.
            if (frames.Count == 0)
            {
                throw new Exception("Can't write empty raw file");
            }

            var hdr = Path.Combine(folder, name + ".hdr");

            var lineWidth = frames[0].Columns;
            if (boundingBox != null)
            {
                // A bounding box narrows each written line to its width, cut toward zero by the
                // int cast; for example, a width of 120.7 gives a line width of 120.
                lineWidth = new LineWidth((int) boundingBox.Value.Width);
            }
                
            // A frame's rows are taken as its bands, and the number of frames becomes the header's
            // frame count.
            var bandCount = frames[0].Rows;
            byte[] binaryHeader = null;
            if (zalneTiaHeader != null)
            {
                binaryHeader = zalneTiaHeader.CreateHeader();
                // When a binary header is built, its byte length replaces any headerOffset passed
                // in, so the text header points past those bytes to the first sample.
                headerOffset = binaryHeader.Length;
            }
            
            var header = new RawHeader(hdr, new FrameCount(frames.Count), bandCount, lineWidth, frames[0].DataType, rgbBands, bandNames)
            {
                ReferenceTarget = referenceTarget,
                Description = description,
                HeaderOffset = headerOffset,
            };
            return WriteFramesAndHeader(folder, name, frames, header, boundingBox, binaryHeader);
        }

        /// <summary>
        /// Writes the frames of a file with that header under a new name; the band names are the
        /// header's when the given ones do not fit its bands. A data ignore value marks the value
        /// of pixels without data.
        /// </summary>
        public static CachedRawFile WriteFramesAndHeader(string folder, string name, RawHeader header, IEnumerable<RawFrame> frames,
            BandNames bandNames, RgbBands rgbBands, String description, SKRect? boundingBox, RtReferenceTarget referenceTarget,
            ZalneTiaHeader zalneTiaOriginalHeader = null, int? dataIgnoreValue = null)
        {
            // An offset of 0 is passed, and the callee replaces it when an original binary header
            // is given. Band names are kept only when their count equals the header's band count;
            // for example, 3 names for a 224-band header fall back to header.BandNames.
            var cachedRawFile = WriteFramesAndHeader(folder, name, frames.ToList(),
                bandNames.Count == header.BandCount.Value ? bandNames : header.BandNames, rgbBands, description, boundingBox,
                referenceTarget, 0, zalneTiaOriginalHeader);
            if (dataIgnoreValue != null)
            {
                // This is appended after the header has been saved, so the key ends up as the last
                // line of the .hdr file.
                File.AppendAllText(cachedRawFile.HeaderFile, $"data ignore value = {dataIgnoreValue}\n");
            }

            return cachedRawFile;
        }

        public static CachedRawFile WriteFramesAndHeader(string folder, string name, List<RawFrame> frames,
            RawHeader header, SKRect? boundingBox = null, byte[] binaryHeader = null)
        {
            if (frames.Count == 0) 
            {
                throw new Exception("Can't write empty raw file");
            }

            var raw = Path.Combine(folder, name + ".raw");
            using (var rawFileFrameWriter = new RawFileFrameWriter(raw, header.BandCount, header.LineWidth,
                       header.DataSize, boundingBox))
            {
                if (binaryHeader != null)
                {
                    // The binary header is written first so that the frame data starts at the
                    // offset recorded in the text header.
                    rawFileFrameWriter.WriteRawHeader(binaryHeader);
                }
                rawFileFrameWriter.WriteFrames(frames);
                // The text header is saved only after all frames are written, so if writing
                // throws, this call saves no .hdr.
                header.Save(Path.Combine(folder, name + ".hdr"));

                // The returned object holds the same frame list that was written, together with
                // the header.
                return new CachedRawFile(frames, header)
                {
                    File = raw
                };
            }
        }
        
        /// <summary>
        /// Reads the header at the given path, replaces only its description and saves it through
        /// Save(null).
        /// </summary>
        public static void UpdateDefaultDescription(String file, ICamera camera, String projectId,
            StringBuilder extra = null,
            float? integrationTime = null)
        {
            var rawHeader = new RawHeader(file);
            rawHeader.Description = CreateDefaultDescription(camera, projectId, extra, integrationTime);
            rawHeader.Save(null);
        }

        public static string CreateDefaultDescription(ICamera camera, String projectId,
            StringBuilder extra = null,
            float? integrationTime = null)
        {
            var raw = new StringBuilder();
            // Local time with four fraction digits after a colon; for example, 14:03:27.1234
            // prints as 14:03:27:1234.
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ffff");
            raw.Append('\n');
            raw.Append("  Jallavia - Breeze Runtime\n");
            raw.Append("  Date = "+ time +"\n");
            // Without a camera (a reference file updated offline) the camera lines are left out and the
            // temperature is empty.
            if (camera != null)
            {
                raw.Append("  Camera name = " + camera.GetName + "\n");
                raw.Append("  Camera type = " + camera.GetCameraType + "\n");
                raw.Append("  Camera id = " + camera.CameraId + "\n");
            
                if (camera is IModes moded)
                {
                    raw.Append("  Camera mode = " + moded.GetMode() + "\n");
                }
            }
            
            // An explicit integration time wins over the camera's, and with neither the value
            // after '=' is empty. The invariant culture keeps a dot as the decimal separator, as
            // in 1.5, whatever the machine locale.
            raw.Append("  Integration time = " + (integrationTime ?? camera?.IntegrationTime)?.ToString(CultureInfo.InvariantCulture) + "\n");
            raw.Append("  Temperature = " + camera?.Temperature.ToString(CultureInfo.InvariantCulture) + "\n");
            raw.Append("  Project id = " + (projectId ?? "") + "\n");
            if (extra != null)
            {
                // The extra text is copied as-is and then closed with a newline.
                raw.Append(extra);
                raw.Append('\n');
            }
            return raw.ToString();
        }
    }
}
