using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.FrameCubes;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformSmooth
    {
        /// <summary>
        /// Median-filters every band over the plane of frames and pixels, then writes the result
        /// over the raw file with its original header.
        /// </summary>
        public static void TransformImages(IBreezeProgress progress, Measurement measurement, CommandArgs args)
        {
            progress.InfoText = "Applying smooth to " + measurement.Name;
            // The kernel size defaults to 3; an even size makes the window off-centre, and 1 or
            // less leaves values unchanged or empties the window.
            int kernelSize = args.GetValueInt("KernelSize", 3);

            var rawFile = measurement.RawFile;
            var rawHeader = rawFile.ReadHeader();
            var rawHeaderBytes = rawFile.ReadRawHeader();
            var frames = rawFile.ReadFrames();
            
            var frameCount = rawHeader.FrameCount.Value;
            var smoothedCube = ProcessImageMedianKernel(rawHeader, frames, kernelSize);
            var smoothedFrames = smoothedCube.FrameList;

            using var rfw = new RawFileFrameWriter(measurement.RawFile.File, rawHeader);
            rfw.WriteRawHeader(rawHeaderBytes);
            progress.SetMaximumAndReset(frameCount);
            for (var f = 0; f < frameCount; f++)
            {
                var frame = smoothedFrames[f];
                rfw.WriteFrame(frame);
                progress.IncStep(1);
            }

            measurement.MetaDataProperties.Add("Transform", "Smooth");
            measurement.Save();
            measurement.CleanUp();
        }

        static RawFrameCube ProcessImageMedianKernel(RawHeader header, List<RawFrame> frames, int kernelSize)
        {
            // Pad value is of the form kernelSize/2 - We want a padding of 1 for a 3x3 kernel
            var cm = kernelSize / 2;
            var kernelSquareSize = kernelSize * kernelSize; // Beware of overflows - the kernelSize can realistically be 3, 5 or 7 which does not cause downstream overflows

            // Our first check is to get the number of rows or frames. Each row in consecutive frames form an image in itself
            // However, these images are not in the traditional sense. The row represents wavelength and horizontal axis in the hyperspectral image
            // The front axis represents the captured sample 'timedwise' 
            var pixelWidth = header.LineWidth.Value;
            var frameCount = header.FrameCount.Value;
            var bandCount = header.BandCount.Value;

            var frameCube = new RawFrameCube(header);
            // The work is split by frame, and each thread keeps its own neighbourhood buffer.
            new RtThreader(delegate (bool _, int start, int end)
            {
                var neighborhoodArray = new float[kernelSquareSize];

                for (var frameCubeIndex = 0; frameCubeIndex < bandCount; frameCubeIndex++)
                {
                    // Assess each row in frame - i.e. the horizontal axis
                    for (var capturedSample = start; capturedSample < end; capturedSample++)
                    {
                        // Set the smoothed pixel value for each individual pixel on the horizontal axis of the captured dataset
                        for (var wavelength = 0; wavelength < pixelWidth; wavelength++)
                        {
                            // Search for our kernelled neighbors 
                            var neighborCountIndex = 0;
                            for (var kernelRow = 0; kernelRow < kernelSize; kernelRow++)
                            {
                                for (var kernelColumn = 0; kernelColumn < kernelSize; kernelColumn++)
                                {
                                    // Guard for falling outside of bounds
                                    var horizontalSearchPoint = (wavelength + kernelRow - cm);
                                    // Despite the names, kernelRow moves along pixels and
                                    // kernelColumn moves along frames.
                                    var verticalSearchPoint = (capturedSample + kernelColumn - cm);
                                    if (horizontalSearchPoint >= 0 && horizontalSearchPoint < pixelWidth &&
                                        verticalSearchPoint >= 0 && verticalSearchPoint < frameCount)
                                    {
                                        var value = frames[verticalSearchPoint][frameCubeIndex, horizontalSearchPoint];
                                        neighborhoodArray[neighborCountIndex] = value;
                                        neighborCountIndex += 1;
                                    }
                                }
                            }

                            // Sort only the relevant numbers of the kernel matrix
                            if (neighborCountIndex > 0)
                            {
                                Array.Sort(neighborhoodArray, 0, neighborCountIndex); // Sort the list to get median value of each individual pixels neighborhood values
                                frameCube[capturedSample, frameCubeIndex, wavelength] = neighborhoodArray[neighborCountIndex / 2];
                            }
                            else
                            {
                                // Only reached when the kernel size is 0 or less.
                                frameCube[capturedSample, frameCubeIndex, wavelength] = 0;
                            }
                        }
                    }
                }
            }).Execute(frameCount);

            return frameCube;
        }
    }
}
