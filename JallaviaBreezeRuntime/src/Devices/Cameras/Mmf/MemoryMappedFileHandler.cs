/*
 * Runs a throughput test of the memory-mapped transport. Run removes old files, optionally starts
 * TestReceive on a background task as the client, then acts as server and pushes 10000 lines of
 * 1020000 data bytes through a 10-line ring. Both sides must pass the same file name and sizes,
 * since each derives the slot layout from them.
 */
using System;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;

public class MemoryMappedFileHandler
{
    public static void Run(bool runLocal)
    {
        // The opening retry loop would pick up stale data or response files from an earlier run,
        // so both are removed first; File.Delete does not throw when a file is absent.
        File.Delete("C:/data/test.mem");
        File.Delete(MmfBase.GetResponseFile("C:/data/test.mem"));
        

        if (runLocal)
            Task.Run(() => TestReceive("C:/data/test.mem", 25, 1020000, 10));

        MmfServer mmfServer = new MmfServer("C:/data/test.mem", 25, 1020000, 10, runLocal);

        PixelLineWithTimestamp pixelLine = new PixelLineWithTimestamp(1020000);
        for (int i = 0; i < pixelLine.PixelData.Data.Length; i++)
            pixelLine.PixelData.Data[i] = (byte)i;
        pixelLine.FrameNumber = 1;

        for (int i = 0; i < 10000; i++)
        {
            mmfServer.Send(pixelLine);
            pixelLine.FrameNumber++;
        }
    }

    private static void TestReceive(string dataFile, int headerSize, int dataSize, int bufferLines)
    {
        MeasuredFps measuredFps = new MeasuredFps();
        
        byte[] header = new byte[25];
        byte[] data = new byte[dataSize];

        int count = 0;
        int missingFrames = 0;
        long prevFrame = 0;
        

        int totalBytesPerLine = headerSize + dataSize + 8; 
        MmfClient mmfClient = new MmfClient(dataFile, headerSize, dataSize, bufferLines);

        do
        {
            mmfClient.Receive(header, data);
            // The frame number is read as an Int64 from header bytes 1 to 8; if the previous frame
            // was 5 and this one is 8, two frames are counted as missing.
            long frameNumber = BitConverter.ToInt64(header, 1);
            if (prevFrame > 0)
                missingFrames += (int)frameNumber - (int)(prevFrame + 1);
            
            measuredFps.Increase();
            prevFrame = frameNumber;
        } while (++count < 10000);
        
        
        Console.WriteLine(measuredFps.Actual);
        Console.WriteLine($"Data transfer rate {measuredFps.Actual*totalBytesPerLine/1024.0/1024.0}/sec");
        Console.WriteLine("Missing frames: " + missingFrames);
    }
}
