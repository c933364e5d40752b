/*
 * Realigns one camera's bands in a dual-camera raw measurement onto the other camera's image, in
 * place, and writes the frames back to the raw file. A grayscale picture of each camera is built
 * from three bands. SURF keypoints found in both pictures are matched with FLANN and a ratio test,
 * and RANSAC fits a homography from the reference image to the other one. Every band of the
 * non-reference camera is then resampled through that homography across threads, the measurement
 * is tagged with the realign method and saved, and the raw file is overwritten.
 */
#nullable enable

using OpenCvSharp;
using OpenCvSharp.XFeatures2D;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jallavia.Breeze.Api.DualCamera.PostProcessing;

public static class SurfAndRansac
{
    public static void TransformImages(IBreezeProgress progress, Measurement measurement, bool UseReferences)
    {
        progress.InfoText = $"Applying Surf and Ransac {measurement.Name}";
        progress.SetIndeterminate(true);
        var frames = measurement.RawFile.ReadFrames();
        var rawHeader = measurement.RawFile.ReadHeader();
        // With UseReferences false these max signals are not used, and 1 is passed to
        // CreateGrayImg instead.
        var maxSignalCamera1 = measurement.MetaDataProperties.GetNumberFloat("Camera1MaxSignal");
        var maxSignalCamera2 = measurement.MetaDataProperties.GetNumberFloat("Camera2MaxSignal");

        var camera1PixelsPerLine = measurement.MetaDataProperties.GetNumberInt("Camera1PixelsPerLine");
        var camera2PixelsPerLine = measurement.MetaDataProperties.GetNumberInt("Camera2PixelsPerLine");
        var dualCameraMode = measurement.MetaDataProperties.GetValue("DualCameraMode", "NA");
        // Camera 1 is the reference when GetReferenceCamera returns 0; that decides which gray
        // image supplies keyPoints1 and which camera's bands get rewritten.
        var firstReference = GetReferenceCamera(camera1PixelsPerLine, camera2PixelsPerLine, dualCameraMode) == 0;

        // The value read here is used as the number of camera 1 bands; camera 2 bands follow them
        // in each frame, so it also serves as camera 2's band offset.
        var camera1BandCount = measurement.MetaDataProperties.GetNumberInt("Camera1Wavelength");
        // Semicolon-separated band indices, of which CreateGrayImg uses the first three; a missing
        // key yields "NA", which int.Parse rejects with a FormatException.
        var camera1Bands = measurement.MetaDataProperties.GetValue("Camera1RgbBands", "NA")
            .Split(";")
            .Select(int.Parse)
            .ToArray();
        var camera2Bands = measurement.MetaDataProperties.GetValue("Camera2RgbBands", "NA")
            .Split(";")
            .Select(int.Parse)
            .ToArray();

        using var gray1 = CreateGrayImg(frames, camera1Bands, UseReferences ? maxSignalCamera1 : 1f);
        // Offsetting by camera1BandCount turns camera 2's own band indices into indices within the
        // combined frame.
        using var gray2 = CreateGrayImg(frames, camera2Bands, UseReferences ? maxSignalCamera2 : 1f, camera1BandCount);


        // Detect keypoints and extract descriptors
        using var surf = SURF.Create(500, 4, 2, true, true);
        using var descriptors1 = new Mat();
        using var descriptors2 = new Mat();
        // keyPoints1 always comes from the reference camera, so the homography found below maps
        // reference coordinates to the other camera's coordinates.
        surf.DetectAndCompute(firstReference ? gray1 : gray2, null, out var keyPoints1, descriptors1);
        surf.DetectAndCompute(firstReference ? gray2 : gray1, null, out var keyPoints2, descriptors2);

        // Match
        using var matcher = DescriptorMatcher.Create("FlannBased");
        // Ratio test: a match is kept only when its best distance is under 0.7 times the second
        // best, e.g. 0.2 against 0.5 passes (0.2 < 0.35) but 0.3 against 0.4 fails (0.3 ≥ 0.28).
        var matches = matcher.KnnMatch(descriptors1, descriptors2, 2)
            .Where(match => match[0].Distance < 0.7f * match[1].Distance)
            .Select(match => match[0])
            .ToList();

        // A homography needs at least four point pairs, so three or fewer surviving matches stop
        // the realignment before any frame is changed.
        if (matches.Count <= 3)
        {
            throw new CodedException(CodedMessage.TooFewFeatureMatches, LogType.Error);
        }

        using var point2FLeft = InputArray.Create(matches.Select(m => keyPoints1[m.QueryIdx])
            .Select(k => k.Pt));
        using var point2FRight = InputArray.Create(matches.Select(m => keyPoints2[m.TrainIdx])
            .Select(k => k.Pt));

        // RANSAC with a 5 pixel reprojection threshold, up to 2000 iterations and 0.995
        // confidence; the 3x3 result is read row by row into transformerMatrix.
        using var transformer = Cv2.FindHomography(point2FLeft, point2FRight, HomographyMethods.Ransac, 5, null, 2000, 0.995);
        transformer.GetArray(out double[] transformerMatrix);

        var lineWidth = rawHeader.LineWidth.Value;
        var frameCount = rawHeader.FrameCount.Value;

        // Only the non-reference camera's bands are transformed: with camera 1 as reference that
        // is the total band count minus camera 1's bands, otherwise camera 1's bands.
        var firstCameraBandCount = firstReference ? rawHeader.BandCount.Value - camera1BandCount : camera1BandCount;
        progress.SetMaximumAndReset(firstCameraBandCount);

        (double, double) TransformCoordinates(int x, int y)
        {
            // Applies the homography with the perspective divide; e.g. the shift matrix [1,0,10;
            // 0,1,0; 0,0,1] maps (3,4) to (13,4).
            return ((transformerMatrix[0] * x + transformerMatrix[1] * y + transformerMatrix[2]) / (transformerMatrix[6] * x + transformerMatrix[7] * y + transformerMatrix[8]),
                    (transformerMatrix[3] * x + transformerMatrix[4] * y + transformerMatrix[5]) / (transformerMatrix[6] * x + transformerMatrix[7] * y + transformerMatrix[8]));
        }

        // Resamples the bands from start up to end, each call using its own copy buffer while
        // writing into the shared frames.
        void TransformImage(bool flag, int start, int end)
        {
            var originalImage = new float[lineWidth, frameCount];
            for (var band = start; band < end; band++)
            {
                // Band index within the combined frame: camera 2's bands start after camera 1's
                // when camera 1 is the reference.
                var firstCameraBand = band + (firstReference ? camera1BandCount : 0);
                for (var y = 0; y < frameCount; y++)
                {
                    for (var x = 0; x < lineWidth; x++)
                    {
                        originalImage[x, y] = frames[y][firstCameraBand, x];
                        // Clearing the band while copying it means pixels whose source falls
                        // outside the image stay zero.
                        frames[y][firstCameraBand, x] = 0;
                    }
                }

                for (var y = 0; y < frameCount; y++)
                {
                    for (var x = 0; x < lineWidth; x++)
                    {
                        (var newX, var newY) = TransformCoordinates(x, y);
                        if (newX < 0 || newX >= lineWidth || newY < 0 || newY >= frameCount)
                            continue;
                        // Negative coordinates were skipped above, so the cast floors without
                        // interpolation; for (13.7, 4.2) the value at (13, 4) is used.
                        frames[y][firstCameraBand, x] = originalImage[(int)newX, (int)newY];
                    }
                }

                progress.IncStep(1);
            }
        }


        // Spreads the firstCameraBandCount bands over RtThreader's threads; progress advances once
        // per finished band.
        new RtThreader(TransformImage, RtThreader.MaxThreads).Execute(firstCameraBandCount);
        measurement.MetaDataProperties.Add("RealignMethod", "SurfAndRansac");
        measurement.Save();

        // Writes the realigned frames back with the original header, after the metadata has
        // already been saved.
        using var rawFileWriter = new RawFileFrameWriter(measurement.RawFile.File, rawHeader);
        rawFileWriter.WriteFrames(frames);
    }

    /// <summary>
    /// Returns 0 for camera 1 or 1 for camera 2: "ScaleDown" picks the narrower camera, any other
    /// mode starting with "Scale" picks the wider one, and ties or any other mode pick camera 1;
    /// widths 640 and 1024 give 0 under ScaleDown and 1 under another Scale mode.
    /// </summary>
    private static int GetReferenceCamera(int camera1Width, int camera2Width, string strategy)
    {
        if (strategy?.StartsWith("Scale") == true)
        {
            if (strategy.Equals("ScaleDown"))
            {
                return camera1Width <= camera2Width ? 0 : 1;
            }

            return camera1Width >= camera2Width ? 0 : 1;
        }

        return 0;
    }

    /// <summary>
    /// Builds an 8-bit single-channel image with one row per frame and one column per line pixel,
    /// from three bands passed through NormalizeHistogram with maxSignalCamera. When imagePath is
    /// given, the normalized data is also saved as a PNG.
    /// </summary>
    private static Mat CreateGrayImg(in IReadOnlyList<RawFrame> frames, int[] bands, float maxSignalCamera, int offset = 0, string imagePath = null)
    {
        var rows = frames.Count;
        var columns = frames[0].Columns!.Value;
        var imageHistogram =
            new NormalizeHistogram(new RtWorkflow.ImageHistogram(0.05, 10000),
                new RgbBands(bands[0] + offset, bands[1] + offset, bands[2] + offset),
                new MaxSignal(maxSignalCamera));
        // Holds one array per frame from Add, indexed [column, channel]; Normalize then works over
        // the whole list at once.
        var list = new List<ushort[,]>();
        var mat = new Mat(rows, columns, MatType.CV_8UC1);
        foreach (var frame in frames)
        {
            list.Add(imageHistogram.Add(frame, 0, frame.Columns!.Value));
        }
        imageHistogram.Normalize(list, frames[0].Columns!.Value);

        if (imagePath != null)
        {
            using var image = ImageWriter<Measurement>.ConvertDataListToImage(list);
            using var resultData = image.Encode(SKEncodedImageFormat.Png, 80);
            using var resultBytes = File.OpenWrite(imagePath);
            resultData.SaveTo(resultBytes);
        }
        
        for (var i = 0; i < list.Count; i++)
        {
            var data = list[i];

            for (var l = 0; l < data.GetLength(0); l++)
            {
                // The gray value is the integer mean of the three channels cast to byte; e.g. 30,
                // 60 and 90 give 60.
                mat.Set(i, l, (byte)((data[l, 0] + data[l, 1] + data[l, 2]) / 3));
            }
        }

        return mat;
    }
}
