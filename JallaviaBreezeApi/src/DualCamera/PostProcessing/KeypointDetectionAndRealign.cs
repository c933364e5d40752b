/*
 * Realigns the bands of one camera onto the other camera's pixel grid inside a single dual-camera
 * measurement. TransformImages builds an 8-bit gray image per camera from three of its bands and
 * finds keypoints and descriptors in both with the chosen detector. It matches them with FLANN,
 * filters the matches, and fits a RANSAC homography from reference-camera points to the other
 * camera's points. Every band of the non-reference camera is then resampled through that
 * homography in place in the shared frame list, and the frames are written back to the measurement
 * file. GetReferenceCamera decides which camera stays fixed, and camera 1's bands come before
 * camera 2's in each frame.
 */
using NLog;
using OpenCvSharp;
using OpenCvSharp.Features2D;
using OpenCvSharp.XFeatures2D;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jallavia.Breeze.Api.DualCamera.PostProcessing;

public static class KeypointDetectionAndRealign
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Each LensAlign name shares its value with the plain name, so both select the same detector.
    /// </summary>
    public enum KeypointDetectionAlgorithm
    {
        Surf,
        SurfLensAlign = Surf,
        Sift,
        SiftLensAlign = Sift,
        Orb,
        OrbLensAlign = Orb,
        IntensityMoment
    }
    
    /// <summary>
    /// Seeds OpenCV's global random number generator once with a fixed value, so code drawing from
    /// it gives the same results each run.
    /// </summary>
    static KeypointDetectionAndRealign()
    {
        Cv2.SetTheRNG(1);
    }

    public static void TransformImages(IBreezeProgress progress, Measurement measurement, bool dataInReflectance,
        KeypointDetectionAlgorithm keypointDetectionAlgorithm, string keypointDetectionOptions, 
        double maxDistance = 50, double maxAngleDifference = 10)
    {
        progress.InfoText = $"Applying {keypointDetectionAlgorithm} and Ransac {measurement.Name}";
        progress.SetIndeterminate(true);
        var frames = measurement.RawFile.ReadFrames();
        var header = measurement.RawFile.ReadHeader();
        var metaDataProperties = measurement.MetaDataProperties;
        var camera1Max = metaDataProperties.GetNumberFloat("Camera1MaxSignal");
        var camera2Max = metaDataProperties.GetNumberFloat("Camera2MaxSignal");
        var camera1PixelsPerLine = metaDataProperties.GetNumberInt("Camera1PixelsPerLine");
        var camera2PixelsPerLine = metaDataProperties.GetNumberInt("Camera2PixelsPerLine");
        var dualCameraMode = metaDataProperties.GetValue("DualCameraMode", "NA");
        // GetReferenceCamera returns 0 for camera 1; when this is true, camera 1 stays fixed and
        // camera 2's bands are moved.
        var firstReference = GetReferenceCamera(camera1PixelsPerLine, camera2PixelsPerLine, dualCameraMode) == 0;
        var camera1BandCount = metaDataProperties.GetNumberInt("Camera1Wavelength");
        // Band lists are semicolon-separated integers counted within each camera; if the value
        // read is "NA", int.Parse throws FormatException.
        var camera1RgbBands = metaDataProperties.GetValue("Camera1RgbBands", "NA").Split(";").Select(int.Parse).ToArray();
        var camera2RgbBands = metaDataProperties.GetValue("Camera2RgbBands", "NA").Split(";").Select(int.Parse).ToArray();
        
        // Reflectance data is scaled against a fixed maximum of 10 instead of the camera's
        // recorded maximum signal.
        using var camera1GrayColInImg = CreateGrayImg(frames, camera1RgbBands, dataInReflectance ? 10f : camera1Max);
        
        // Camera 2's RGB band numbers are shifted by camera 1's band count so they index the
        // combined frame.
        using var camera2GrayColInImg =
            CreateGrayImg(frames, camera2RgbBands, dataInReflectance ? 10f : camera2Max, camera1BandCount);

        using var feature2D = GetKeyPointAlgorithm(keypointDetectionAlgorithm, keypointDetectionOptions);

        using var descriptors1 = new Mat();
        using var descriptors2 = new Mat();

        // keyPoints1 and descriptors1 always come from the reference image, and keyPoints2 and
        // descriptors2 from the image that will be moved.
        DetectAndCompute(feature2D, firstReference ? camera1GrayColInImg : camera2GrayColInImg,
            out var keyPoints1, descriptors1);
        DetectAndCompute(feature2D, firstReference ? camera2GrayColInImg : camera1GrayColInImg,
            out var keyPoints2, descriptors2);

        // The KD-tree FLANN index works on 32-bit float descriptors, so binary ORB descriptors and
        // any other type are converted first.
        if (descriptors1.Type() != MatType.CV_32FC1)
        {
            descriptors1.ConvertTo(descriptors1, MatType.CV_32FC1);
        }

        if (descriptors2.Type() != MatType.CV_32FC1)
        {
            descriptors2.ConvertTo(descriptors2, MatType.CV_32FC1);
        }

        // Four KD-trees, 50 checks per query, with results sorted by distance.
        using var indexParams = new OpenCvSharp.Flann.KDTreeIndexParams(4);
        using var search = new OpenCvSharp.Flann.SearchParams(50, 0.0f, true);
        using var matcher = new FlannBasedMatcher(indexParams, search);
        // For each reference descriptor, finds the two nearest descriptors of the other image,
        // which the ratio test below needs.
        var matches = matcher.KnnMatch(descriptors1, descriptors2, 2, null, true);

        // Both gray images come from the same frames and so share size and pixel coordinates,
        // which makes a plain pixel distance between matched keypoints meaningful.
        bool IsCloseAndAligned(DMatch[] match)
        {
            var p1 = keyPoints1[match[0].QueryIdx];
            var p2 = keyPoints2[match[0].TrainIdx];

            var distance = Math.Sqrt(Math.Pow(p1.Pt.X - p2.Pt.X, 2) + Math.Pow(p1.Pt.Y - p2.Pt.Y, 2));
            // Example: angles 350 and 10 differ by 340, which is folded to 20.
            var angleDifference = Math.Abs(p1.Angle - p2.Angle);

            // Correct angle difference if it exceeds 180 degrees (since angles are periodic)
            if (angleDifference > 180)
            {
                angleDifference = 360 - angleDifference;
            }

            return distance <= maxDistance && angleDifference <= maxAngleDifference;
        }

        // Ratio test: the best match must clearly beat the runner-up. Distances 30 and 50 pass
        // because 30 < 35, while distances 40 and 50 fail.
        var goodMatches = matches
            .Where(match => match[0].Distance < 0.7f * match[1].Distance)
            .Where(IsCloseAndAligned)
            .Select(match => match[0])
            .ToList();
        
        // A homography needs at least four point pairs, so three or fewer matches end the
        // realignment with a coded error before any frame is changed.
        if (goodMatches.Count <= 3)
        {
            throw new CodedException(CodedMessage.TooFewFeatureMatches, LogType.Error);
        }

        KeyPoint QueryKeyPoint(DMatch m) => keyPoints1[m.QueryIdx];
        KeyPoint TrainKeyPoint(DMatch m) => keyPoints2[m.TrainIdx];
        
        using var sourcePoints =
            InputArray.Create(goodMatches.Select(QueryKeyPoint).Select(k => k.Pt));

        using var warpedPoints =
            InputArray.Create(goodMatches.Select(TrainKeyPoint).Select(k => k.Pt));

        // The homography maps a reference pixel (column, frame) to the matching position in the
        // other image. Points more than 5 pixels off the model count as outliers, with up to 2000
        // iterations at 0.995 confidence.
        using var transformerMatrix = Cv2.FindHomography(sourcePoints, warpedPoints, HomographyMethods.Ransac,
            5.0,
            maxIters: 2000,
            confidence: 0.995);
        
        transformerMatrix.GetArray(out double[]? transformerMatrixData);
        var lineWidth = header.LineWidth.Value;
        var frameCount = header.FrameCount.Value;

        (double, double) Transform(int x, int y)
        {
            // x is a column and y a frame index, so the second image axis runs along the frames;
            // the result is divided by the perspective term.
            var wtemp = transformerMatrixData[6] * x + transformerMatrixData[7] * y + transformerMatrixData[8];
            return ((transformerMatrixData[0] * x + transformerMatrixData[1] * y + transformerMatrixData[2]) / wtemp,
                (transformerMatrixData[3] * x + transformerMatrixData[4] * y + transformerMatrixData[5]) / wtemp);
        }
        
        // Number of bands to move: camera 2's bands (total minus camera 1's) when camera 1 is the
        // reference, otherwise camera 1's bands.
        var size = firstReference ? header.BandCount.Value - camera1BandCount : camera1BandCount;

        progress.SetMaximumAndReset(size);

        // Workers split the moved bands, so each band row is written by one worker only and the
        // in-place writes to the shared frames do not overlap.
        new RtThreader((_, start, end) =>
        {
            // One buffer per worker, reused for every band that worker handles.
            var sourceLine = new float[lineWidth, frameCount];

            for (var i = start; i < end; i++)
            {
                // Camera 2's band i sits at camera1BandCount + i.
                var actualI = i + (firstReference ? camera1BandCount : 0);
                for (var l = 0; l < frameCount; l++)
                {
                    var sourceFrame = frames[l];
                    for (var columnI = 0; columnI < lineWidth; columnI++)
                    {
                        sourceLine[columnI, l] = frames[l][actualI, columnI];
                        // The whole band is copied out across all frames before any pixel is
                        // written, because a pixel may take its value from another frame; zeroing
                        // leaves pixels that map outside the image at 0.
                        sourceFrame[actualI, columnI] = 0;
                    }
                }

                for (var frameI = 0; frameI < frameCount; frameI++)
                {
                    var currentFrame = frames[frameI];
                    for (var columnI = 0; columnI < lineWidth; columnI++)
                    {
                        var (x, y) = Transform(columnI, frameI);
                        if (x < 0 || x >= lineWidth || y < 0 || y >= frameCount)
                        {
                            continue;
                        }

                        // The cast truncates, so with no interpolation (12.7, 3.2) reads column 12
                        // of frame 3.
                        currentFrame[actualI, columnI] = sourceLine[(int)x, (int)y];
                    }
                }
                progress.IncStep();
            }
        }, RtThreader.MaxThreads).Execute(size);

        // Records the algorithm name followed by AndRansac.
        measurement.MetaDataProperties.Add("RealignMethod", keypointDetectionAlgorithm +"AndRansac");
        measurement.Save();
        // Frames are written with the header as read, since the band layout is unchanged.
        using var rawFileWriter = new RawFileFrameWriter(measurement.RawFile.File, header);
        rawFileWriter.WriteFrames(frames);
    }

    /// <summary>
    /// Options follow each Create call's order. SURF takes hessian threshold, octaves and octave
    /// layers, with non-extended, upright descriptors. SIFT takes features, octave layers, contrast
    /// threshold, edge threshold and sigma. ORB takes features, scale factor, levels, edge
    /// threshold, first level, WTA_K, patch size and fast threshold, with Harris scoring. Null
    /// selects the contour detector in DetectAndCompute.
    /// </summary>
    private static Feature2D? GetKeyPointAlgorithm(
        KeypointDetectionAlgorithm keypointDetectionAlgorithm,
        string keypointDetectionOptions)
    {
        Logger.Info($"Using key point detection algorithm '{keypointDetectionAlgorithm}' with {keypointDetectionOptions}");
        // Options are positional: SURF takes 3 values, SIFT 5 and ORB 8. Fewer values throw
        // IndexOutOfRangeException. Intensity moments take none.
        var split = keypointDetectionOptions?.Split(";");
        return keypointDetectionAlgorithm switch
        {
            KeypointDetectionAlgorithm.Surf => SURF.Create(RtDataFormat.ToNumber(split[0]), RtDataFormat.ToNumberInt(split[1]), 
                RtDataFormat.ToNumberInt(split[2]), false, true),
            KeypointDetectionAlgorithm.Sift => SIFT.Create(RtDataFormat.ToNumberInt(split[0]), RtDataFormat.ToNumberInt(split[1]), 
                RtDataFormat.ToNumber(split[2]), RtDataFormat.ToNumber(split[3]), RtDataFormat.ToNumber(split[4])),
            KeypointDetectionAlgorithm.Orb => ORB.Create(RtDataFormat.ToNumberInt(split[0]), RtDataFormat.ToNumberFloat(split[1]), 
                RtDataFormat.ToNumberInt(split[2]), RtDataFormat.ToNumberInt(split[3]), RtDataFormat.ToNumberInt(split[4]), RtDataFormat.ToNumberInt(split[5]), 
                ORBScoreType.Harris, RtDataFormat.ToNumberInt(split[6]), RtDataFormat.ToNumberInt(split[7])),
            KeypointDetectionAlgorithm.IntensityMoment => null,
            _ => throw new ArgumentOutOfRangeException(nameof(keypointDetectionAlgorithm), keypointDetectionAlgorithm, null)
        };
    }

    /// <summary>
    /// Detects with the given algorithm or, without one (intensity moments), takes each bright
    /// contour of the Otsu-thresholded image as a keypoint at the centroid of its gray values,
    /// described by the seven Hu moments of those values.
    /// </summary>
    private static void DetectAndCompute(Feature2D? feature2D, Mat image, out KeyPoint[] keyPoints, Mat descriptors)
    {
        if (feature2D != null)
        {
            feature2D.DetectAndCompute(image, null, out keyPoints, descriptors);
            return;
        }

        using var binary = new Mat();
        // With Otsu the threshold argument 0 is ignored and the threshold is chosen from the image
        // histogram.
        Cv2.Threshold(image, binary, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
        // Only outer contours are taken, so holes inside a bright region count as part of it.
        Cv2.FindContours(binary, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var points = new List<KeyPoint>();
        var huMoments = new List<double[]>();
        foreach (var contour in contours)
        {
            var box = Cv2.BoundingRect(contour);
            using var mask = new Mat(box.Size, MatType.CV_8UC1, Scalar.All(0));
            // A filled mask, shifted into bounding-box coordinates.
            Cv2.DrawContours(mask, [contour], 0, Scalar.All(255), -1, offset: new Point(-box.X, -box.Y));
            using var region = new Mat(image, box);
            using var values = new Mat();
            // Pixels outside the contour stay zero in values, so the moments weight only the gray
            // values inside the contour.
            region.CopyTo(values, mask);
            var moments = Cv2.Moments(values);
            // A contour over only zero values has no centroid.
            if (moments.M00 <= 0)
            {
                continue;
            }

            // Size is the square root of the box area, so a 20 by 5 box gives 10. No angle is
            // passed, so all keypoints share the default angle and the angle check in matching
            // compares equal values.
            points.Add(new KeyPoint((float)(box.X + moments.M10 / moments.M00), (float)(box.Y + moments.M01 / moments.M00),
                (float)Math.Sqrt(box.Width * box.Height)));
            // Hu moments span many orders of magnitude, so they are compared on a log scale.
            huMoments.Add(moments.HuMoments().Select(h => h == 0 ? 0 : -Math.Sign(h) * Math.Log10(Math.Abs(h))).ToArray());
        }

        keyPoints = points.ToArray();
        // One row of seven floats per keypoint, in keypoint order; with no usable contours both
        // arrays are empty.
        descriptors.Create(huMoments.Count, 7, MatType.CV_32FC1);
        for (var i = 0; i < huMoments.Count; i++)
        {
            for (var j = 0; j < 7; j++)
            {
                descriptors.Set(i, j, (float)huMoments[i][j]);
            }
        }
    }

    /// <summary>
    /// Returns 0 for camera 1 and 1 for camera 2 as the reference. Without a Scale strategy camera
    /// 1 is used. ScaleDown picks the narrower camera and other Scale values pick the wider one,
    /// with ties going to camera 1. Example: widths 1024 and 640 under ScaleDown give 1.
    /// </summary>
    private static int GetReferenceCamera(int camera1Width, int camera2Width, string strategy)
    {
        if (strategy == null || !strategy.StartsWith("Scale"))
        {
            return 0;
        }

        if (strategy.Equals("ScaleDown"))
        {
            return camera1Width > camera2Width ? 1 : 0;
        }

        return camera1Width < camera2Width ? 1 : 0;
    }

    private static Mat CreateGrayImg(in IReadOnlyList<RawFrame> frames, IReadOnlyList<int> bands,
        float maxSignalCamera, int offset = 0,
        string imagePath = null)
    {
        // One image row per frame and one image column per pixel of the line.
        int height = frames.Count;
        int width = frames[0].Columns.Value;

        var normalizeHistogram = new Jallavia.Breeze.Api.Util.Raw.ImageWriter.NormalizeHistogram(
            new RtWorkflow.ImageHistogram(0.01, 10000, true, true, null),
            new RgbBands(bands[0] + offset, bands[1] + offset, bands[2] + offset),
            new MaxSignal(maxSignalCamera));

        var data = new List<ushort[,]>();

        Mat grayCvImg = new Mat(height, width, MatType.CV_8UC1);

        foreach (var frame in frames)
        {
            // Each frame's three chosen bands are collected first, so Normalize can then work over
            // all of them together.
            data.Add(normalizeHistogram.Add(frame, 0, frame.Columns.Value));
        }

        normalizeHistogram.Normalize(data, frames[0].Columns.Value);
        // Optionally writes the normalized color image as a PNG to imagePath.
        if (imagePath != null)
        {
            using var img = Jallavia.Breeze.Api.Util.Raw.ImageWriter.ImageWriter<Measurement>.ConvertDataListToImage(data);
            {
                using var q = img.Encode(SKEncodedImageFormat.Png, 80);
                using var stream = File.OpenWrite(imagePath);
                q.SaveTo(stream);
            }
        }

        for (var i = 0; i < data.Count; i++)
        {
            var doubles = data[i];
            for (var j = 0; j < doubles.GetLength(0); j++)
            {
                // The gray value is the plain mean of the three channels of column j.
                grayCvImg.Set(i, j, (byte)((doubles[j, 0] + doubles[j, 1] + doubles[j, 2]) / 3));
            }
        }

        return grayCvImg;
    }
}
