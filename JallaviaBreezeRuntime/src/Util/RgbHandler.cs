/*
 * Turns each incoming multi-band pixel line into an 8-bit RGB line and passes it to the broadcast
 * callback as an RgbPixelLine stream. The constructor allocates one frame and one byte buffer, and
 * every call reuses them, so each line's RGB bytes overwrite the previous line's.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Runtime.Tcp;
using SkiaSharp;
using System;

namespace Jallavia.Breeze.Runtime.Util
{
	public class RgbHandler
	{
		private readonly RawFrame frame;
		private readonly DataBuffer dataBuffer;
		private readonly byte[] byteBuffer;
		private readonly int redBand;
		private readonly int greenBand;
		private readonly int blueBand;
		private readonly int noPixels;
		private readonly int maxSignal;
		private readonly Interleave interleave;
		private readonly Action<PixelLineWithTimestamp, StreamType> broadcastAction;

		public RgbHandler(int noPixels, int noWaveLengths, int maxSignal, Interleave interleave, DataSize dataSize,
			RgbBands rgbBands, Action<PixelLineWithTimestamp, StreamType> broadcastAction)
		{
			// Three bytes per pixel, stored as R,G,B in that order. For example, 640 pixels need
			// 1920 bytes.
			var byteSize = noPixels * 3;
			frame = RawHelper.CreateFrame(dataSize, new BandCount(noWaveLengths),
				new LineWidth(noPixels), new BandNames("N/A"), 0);
			dataBuffer = new DataBuffer(byteSize);
			byteBuffer = new byte[byteSize];

			// The band indices picked for red, green and blue come from rgbBands and select rows
			// of the frame in SetRgbArray.
			redBand = rgbBands[RgbBands.Band.R];
			greenBand = rgbBands[RgbBands.Band.G];
			blueBand = rgbBands[RgbBands.Band.B];
			this.maxSignal = maxSignal;
			this.interleave = interleave;
			this.noPixels = noPixels;
			this.broadcastAction = broadcastAction;
		}

		public void BroadcastRgbPixelLine(PixelLineWithTimestamp pixelLine)
		{
			var lineWithoutPixelData = pixelLine.Copy(true);
			// The incoming line is copied into the reusable frame using the configured interleave,
			// so SetRgbArray can index it by band and pixel.
			frame.CopyFromBuffer(pixelLine, interleave);
			SetRgbArray();
			dataBuffer.SetData(byteBuffer);
			// The copied line gets the RGB buffer as its pixel data, and the original pixelLine is
			// left as it was.
			lineWithoutPixelData.PixelData = dataBuffer;
			broadcastAction(lineWithoutPixelData, StreamType.RgbPixelLine);
		}

		public void SetRgbArray()
		{
			var index = 0;
			for (var pixel = 0; pixel < noPixels; pixel++)
			{
				// Each value is scaled from the 0..maxSignal range toward 0..255 before the cast
				// to byte.
				byteBuffer[index++] = (byte) (((Frame) frame)[redBand, pixel] / maxSignal * byte.MaxValue);
				byteBuffer[index++] = (byte) (((Frame) frame)[greenBand, pixel] / maxSignal * byte.MaxValue);
				byteBuffer[index++] = (byte) (((Frame) frame)[blueBand, pixel] / maxSignal * byte.MaxValue);
			}
		}
	}
}
