using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// Makes the thumbnail of a raw file without a workflow: a PNG beside it named
    /// &lt;name&gt;_raw.png, one image row per frame, from the three RGB bands.
    /// </summary>
    public static class ThumbnailGenerator
    {
        /// <summary>
        /// The bands are dark-subtracted when the file has a dark reference and scaled to reflectance
        /// when it has a white one. Bad pixels (X the pixel, Y the band) are replaced by interpolating
        /// the nearest good bands of their pixel. Without RGB bands the header's, or else the default
        /// ones, are shown. Returns the thumbnail file.
        /// </summary>
        public static string Perform(IBreezeProgress progress, string measurementFile, List<RtPixel> badPixels, bool extractDarkIfNotExists,
            RtWorkflow.ImageHistogram histogram, PerformanceLogger performanceLogger, RgbBands? rgbBands)
        {
            if (!File.Exists(measurementFile))
            {
                throw new FileNotFoundException("No measurement file " + measurementFile, measurementFile);
            }

            var folder = Path.GetDirectoryName(Path.GetFullPath(measurementFile))!;
            var baseName = Path.GetFileNameWithoutExtension(measurementFile);
            var measurement = new Measurement(new RtWorkflow(), folder, baseName, MeasurementHelper.GetFileExtensionWithoutDot(measurementFile), null);
            var header = measurement.RawFile.ReadHeader();
            var width = header.LineWidth.Value;
            var frameCount = header.FrameCount.Value;
            rgbBands ??= header.RgbBandsOrDefault();
            var bands = rgbBands.Array();

            if (extractDarkIfNotExists && measurement.DarkReference == null)
            {
                ExtractDark(measurement, header);
            }

            var dark = measurement.DarkReference?.GetAverageMatrix();
            var white = measurement.WhiteReference?.GetAverageMatrix();
            var badPixelMap = ZalneTiaHelper.GetBadPixelMap(badPixels.Select(p => p.Y * width + p.X + 1).ToArray(), badPixels.Count,
                width, header.BandCount.Value).Where(bp => bands.Contains(bp.Y)).ToList();

            progress.InfoText = "Generating thumbnail " + measurement.Name;
            progress.SetMaximumAndReset(frameCount);
            performanceLogger.AddFrames(frameCount);
            var rgbFrames = new List<FloatFrame>();
            foreach (var frames in measurement.RawFile.ReadFramesIterator())
            {
                if (progress.IsAborted())
                {
                    break;
                }

                foreach (var frame in frames)
                {
                    var rgbFrame = new FloatFrame(3, width);
                    for (var k = 0; k < 3; k++)
                    {
                        for (var p = 0; p < width; p++)
                        {
                            rgbFrame[k, p] = Value(frame, dark, white, bands[k], p);
                        }
                    }

                    foreach (var badPixel in badPixelMap)
                    {
                        for (var k = 0; k < 3; k++)
                        {
                            if (bands[k] == badPixel.Y)
                            {
                                rgbFrame[k, badPixel.X] = Interpolate(frame, dark, white, badPixel);
                            }
                        }
                    }

                    rgbFrames.Add(rgbFrame);
                }

                progress.IncStep(frames.Count);
            }

            // The data is stretched by the histogram, so it is scaled against its own largest value.
            var maxSignal = MaxSignal.FromMaxValue(rgbFrames, new RgbBands(0, 1, 2), MaxSignal.MaxSignalRounding.CeilingUlp);
            var writer = new PngWriter(header.LineWidth, rgbBands, maxSignal, histogram);
            writer.Add(rgbFrames);
            var thumbnailFile = Path.Combine(folder, baseName + "_raw.png");
            writer.NormalizeAndWriteToDisk(thumbnailFile);
            measurement.CleanUp();
            return thumbnailFile;
        }

        private static float Value(RawFrame frame, FloatMatrix? dark, FloatMatrix? white, int band, int p)
        {
            var darkValue = dark?[band, p] ?? 0;
            var value = frame[band, p] - darkValue;
            if (white == null)
            {
                return value;
            }

            // A white level that is not above dark gives 0, as in the reflectance transform.
            var range = white[band, p] - darkValue;
            return range > 0 ? value / range : 0;
        }

        /// <summary>
        /// Weighted by the distance to the other side, so the closer good band counts more; with a
        /// good band on one side only, that band is taken.
        /// </summary>
        private static float Interpolate(RawFrame frame, FloatMatrix? dark, FloatMatrix? white, ZalneTiaHelper.BadPixel badPixel)
        {
            var (up, down, y) = (badPixel.YUp, badPixel.YDown, badPixel.Y);
            if (up < 0 && down < 0)
            {
                return Value(frame, dark, white, y, badPixel.X);
            }

            if (up < 0 || down < 0)
            {
                return Value(frame, dark, white, Math.Max(up, down), badPixel.X);
            }

            return (Value(frame, dark, white, up, badPixel.X) * (down - y) + Value(frame, dark, white, down, badPixel.X) * (y - up)) / (down - up);
        }

        /// <summary>
        /// A ZalneTia camera stores the dark (background) in the binary header of its files; it is
        /// written beside the file as its dark reference. Files without one get none.
        /// </summary>
        private static void ExtractDark(Measurement measurement, RawHeader header)
        {
            var zalneTiaHeader = header.HeaderOffset > 0 ? measurement.ZalneTiaHeader : null;
            if (zalneTiaHeader == null || !ZalneTiaHelper.HasData(zalneTiaHeader.background))
            {
                return;
            }

            var dark = RefFrame.CreateHeaderFrame(zalneTiaHeader.background, zalneTiaHeader, true);
            measurement.DarkReference = new DarkReference(RawFileWriter.WriteFramesAndHeader(measurement.Folder,
                "darkref_" + measurement.BaseName, [dark], header.BandNames, header.RgbBands, "Dark reference"));
        }

        private class PngWriter(LineWidth width, RgbBands rgbBands, MaxSignal maxSignal, RtWorkflow.ImageHistogram histogram)
            : ImageWriter<string>(width, rgbBands, maxSignal, histogram)
        {
            public override void WriteImageToDisk(string file, in SKBitmap image) => WritePngToDisk(file, image);
        }
    }
}
