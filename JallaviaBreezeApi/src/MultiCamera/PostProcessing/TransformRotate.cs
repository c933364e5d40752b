/*
 * Rotates a measurement's cube a quarter turn, so that frames and pixels across the line swap
 * places. The result is saved over the raw file. Both rotations build a new cube whose width is
 * the old frame count and whose frame count is the old line width. They copy band by band, in
 * parallel over the old pixel index, and differ only in which axis is reversed. Only the raw file
 * is rewritten, and the references are not rotated.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.FrameCubes;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformRotate
    {
        public static void TransformImages(IBreezeProgress progress, Measurement measurement, bool rotateRight = false)
        {
            progress.InfoText = "Rotating image " + measurement.Name + " to " + (rotateRight ? "right" : "left");

            var rawFile = measurement.RawFile;
            var result = rotateRight ? RotateRight(progress, rawFile) : RotateLeft(progress, rawFile);
            result.Save(rawFile.File);
        }

        public static RawFrameCube RotateLeft(IBreezeProgress progress, IRawFile rawFile)
        {
            var header = rawFile.ReadHeader();
            // Band count, data size and band names carry over. SetCubeHeaderValues copies
            // RgbBands, ReferenceTarget and Description.
            var resultCube = new RawFrameCube(header.BandCount, new LineWidth(header.FrameCount.Value), new FrameCount(header.LineWidth.Value), header.DataSize, header.BandNames);
            SetCubeHeaderValues(header, resultCube);

            var bandCount = header.BandCount.Value;
            var oldPixels = header.LineWidth.Value;
            var newPixel = resultCube.Width.Value;
            var newFrames = resultCube.FrameList;

            var frames = rawFile.ReadFrames();
            progress.SetMaximumAndReset(bandCount);
            for (var band = 0; band < bandCount; band++)
            {
                // Each span covers distinct old pixels, so it writes distinct new frames, and the
                // parallel spans never share a target.
                new RtThreader(delegate (bool _, int start, int end)
                {
                    for (var pixel = start; pixel < end; pixel++)
                    {
                        // Left rotation reverses the pixel axis. With 3 frames and 4 pixels, old
                        // frame 0 pixel 0 becomes new frame 3 column 0, and old frame 2 pixel 1
                        // becomes new frame 2 column 2.
                        var newFrame = newFrames[(oldPixels - 1 - pixel)];
                        for (var frame = 0; frame < newPixel; frame++)
                        {
                            var oldFrame = frames[frame];
                            newFrame[band, frame] = oldFrame[band, pixel];
                        }
                    }
                }).Execute(oldPixels);
                progress.IncStep(1);
            }
            return resultCube;
        }

        public static RawFrameCube RotateRight(IBreezeProgress progress, IRawFile rawFile)
        {
            var header = rawFile.ReadHeader();
            var resultCube = new RawFrameCube(header.BandCount, new LineWidth(header.FrameCount.Value), new FrameCount(header.LineWidth.Value), header.DataSize, header.BandNames);
            SetCubeHeaderValues(header, resultCube);

            int bands = header.BandCount.Value;
            int oldPixels = header.LineWidth.Value;
            var oldFrames = header.FrameCount.Value;
            int newPixel = resultCube.Width.Value;
            var newFrames = resultCube.FrameList;

            var frames = rawFile.ReadFrames();
            progress.SetMaximumAndReset(bands);
            for (int b = 0; b < bands; b++)
            {
                new RtThreader(delegate (bool _, int start, int end)
                {
                    for (var f = start; f < end; f++)
                    {
                        var newFrame = newFrames[f];
                        for (var p = 0; p < newPixel; p++)
                        {
                            var oldFrame = frames[p];
                            // Right rotation reverses the frame axis instead. With 3 frames and 4
                            // pixels, old frame 0 pixel 0 becomes new frame 0 column 2, and old
                            // frame 2 pixel 3 becomes new frame 3 column 0.
                            newFrame[b, oldFrames - 1 - p] = oldFrame[b, f];
                        }
                    }
                }).Execute(oldPixels);
                progress.IncStep(1);
            }
            return resultCube;
        }

        /// <summary>
        /// Copies only the header fields that the cube constructor does not take.
        /// </summary>
        static void SetCubeHeaderValues(RawHeader header, RawFrameCube cube)
        {
            cube.RgbBands = header.RgbBands;
            cube.ReferenceTarget = header.ReferenceTarget;
            cube.Description = header.Description;
        }
    }
}
