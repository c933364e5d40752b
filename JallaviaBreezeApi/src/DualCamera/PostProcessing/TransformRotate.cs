/*
 * Rotates a measurement's image cube a quarter turn by swapping the frame axis with the pixel axis
 * of each frame, keeping bands, and saves the result over the measurement's raw file.
 * TransformImages picks the direction. RotateLeft and RotateRight each build an empty cube whose
 * line width is the old frame count and whose frame count is the old line width, copy header
 * extras into it, then fill it band by band in parallel over the old pixel positions.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.FrameCubes;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.DualCamera.PostProcessing;

public class TransformRotate
{
    /// <summary>
    /// Rotates left by default. The cube is built fully in memory and then written over the
    /// original file.
    /// </summary>
    public static void TransformImages(IBreezeProgress progress, Measurement measurement, bool rotateRight = false)
    {
        progress.InfoText = "Rotating image " + measurement.Name + " to " + (rotateRight ? "right" : "left");

        IRawFile rawFile = measurement.RawFile;
        
        RawFrameCube cube = rotateRight ? RotateRight(progress, rawFile) : RotateLeft(progress, rawFile);
        
        cube.Save(rawFile.File);
    }

    /// <summary>
    /// New frame oldPixels − 1 − p takes old pixel p from each old frame, and old frame f lands at
    /// column f. With 4 old pixels, old pixel 0 becomes the last new frame, index 3.
    /// </summary>
    public static RawFrameCube RotateLeft(IBreezeProgress progress, IRawFile rawFile)
    {
        RawHeader header = rawFile.ReadHeader();

        RawFrameCube cube = new(header.BandCount, new LineWidth(header.FrameCount!.Value), new FrameCount(header.LineWidth!.Value), header.DataSize, header.BandNames);
        SetCubeHeaderValues(header, cube);
        
        int bands = header.BandCount!.Value;
        int oldPixels = header.LineWidth!.Value;
        int newPixel = cube.Width!.Value;
        List<RawFrame> dstFrames = cube.FrameList!;
        List<RawFrame> srcFrames = rawFile.ReadFrames();

        progress.SetMaximumAndReset(bands);
        for (int band = 0; band < bands; band++)
        {
            RtThreader threader = new(
                delegate(bool _, int start, int end)
                {
                    // Each p owns a different destination frame, so parallel ranges never write
                    // the same frame.
                    for (int p = start; p < end; p++)
                    {
                        RawFrame dstFrame = dstFrames[oldPixels - 1 - p];
                        for (int f = 0; f < newPixel; f++)
                        {
                            RawFrame srcFrame = srcFrames[f];
                            dstFrame[band, f] = srcFrame[band, p];
                        }
                    }
                }
            );
            threader.Execute(oldPixels);

            progress.IncStep(1);
        }

        return cube;
    }

    /// <summary>
    /// New frame f takes old pixel f, and old frame p lands at column oldFrames − 1 − p, which
    /// reverses the column order. With 3 old frames, old frame 0 ends up in column 2.
    /// </summary>
    public static RawFrameCube RotateRight(IBreezeProgress progress, IRawFile rawFile)
    {
        RawHeader header = rawFile.ReadHeader();

        RawFrameCube cube = new(header.BandCount, new LineWidth(header.FrameCount!.Value), new FrameCount(header.LineWidth!.Value), header.DataSize, header.BandNames);
        SetCubeHeaderValues(header, cube);

        int bands = header.BandCount!.Value;
        int oldPixels = header.LineWidth!.Value;
        int oldFrames = header.FrameCount!.Value;
        int newPixel = cube.Width!.Value;
        List<RawFrame> dstFrames = cube.FrameList!;
        List<RawFrame> srcFrames = rawFile.ReadFrames();

        progress.SetMaximumAndReset(bands);
        for (int band = 0; band < bands; band++)
        {
            RtThreader threader = new(
                delegate(bool _, int start, int end)
                {
                    // Here f runs over old pixel positions, matching the oldPixels range given to
                    // Execute. Each value of f selects its own destination frame, so ranges do not
                    // overlap.
                    for (int f = start; f < end; f++)
                    {
                        RawFrame dstFrame = dstFrames[f];
                        for (int p = 0; p < newPixel; p++)
                        {
                            RawFrame srcFrame = srcFrames[p];
                            dstFrame[band,oldFrames - 1 - p] = srcFrame[band,f];
                        }
                    }
                }
            );
            threader.Execute(oldPixels);

            progress.IncStep(1);
        }

        return cube;
    }

    /// <summary>
    /// Copies the header fields that the cube constructor does not take; dimensions, data size and
    /// band names are already set there.
    /// </summary>
    private static void SetCubeHeaderValues(RawHeader header, RawFrameCube cube)
    {
        cube.RgbBands = header.RgbBands;
        cube.ReferenceTarget = header.ReferenceTarget;
        cube.Description = header.Description;
    }
}
