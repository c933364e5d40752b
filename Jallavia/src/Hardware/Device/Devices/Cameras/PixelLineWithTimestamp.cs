/*
 * A frame's pixel buffer with its arrival time, frame number, temperature, camera timing values
 * and camera id. Copy makes an independent snapshot, while CopyFromAndParseTimeStamps shares the
 * source buffer.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public class PixelLineWithTimestamp
{
	public PixelLineWithTimestamp(int dataSize, int extra)
	{
		PixelData = new DataBuffer(dataSize, extra);
	}
	
	public PixelLineWithTimestamp(DataBuffer pixelData)
	{
		PixelData = pixelData;
	}
	
	public PixelLineWithTimestamp(DataBuffer pixelData, long inTime, long frameNumber)
	{
		PixelData = pixelData;
		InTime = inTime;
		FrameNumber = frameNumber;
	}
	
	public PixelLineWithTimestamp(long frameNumber)
	{
		FrameNumber = frameNumber;
	}

	public DataBuffer PixelData { get; set; }
	public long InTime { get; set; }
	public long FrameNumber { get; set; }
	public float Temperature { get; set; }
	public int CameraProcessTime { get; set; }
	public int CameraDeltaToPreviousFrame { get; set; }
	public int CameraId { get; set; }
	
	public override string ToString()
	{
		return $"{InTime}: {PixelData.DataSize} pixels";
	}

	/// <summary>
	/// With skipData set, PixelData stays null; CameraId is not carried over, so the copy has 0.
	/// </summary>
	public PixelLineWithTimestamp Copy(bool skipData)
	{
		return new PixelLineWithTimestamp(skipData ? null : PixelData.Copy(0, 0))
		{
			FrameNumber = this.FrameNumber,
			Temperature = this.Temperature,
			InTime = this.InTime,
			CameraProcessTime = this.CameraProcessTime,
			CameraDeltaToPreviousFrame = this.CameraDeltaToPreviousFrame
		};
	}
	
	public void Reset()
	{
		PixelData.Reset();
	}
	
	/// <summary>
	/// Takes the source's buffer by reference; when the source is a reused line, as with
	/// OnFrameCallback's shared instance, follow this with CopyPixelData to keep the data.
	/// </summary>
	public void CopyFromAndParseTimeStamps(PixelLineWithTimestamp pixelLine)
	{
		PixelData = pixelLine.PixelData;
		this.InTime = pixelLine.InTime;
		this.FrameNumber = pixelLine.FrameNumber;
		this.Temperature = pixelLine.Temperature;
		this.CameraId = pixelLine.CameraId;
		this.CameraProcessTime = pixelLine.CameraProcessTime;
		this.CameraDeltaToPreviousFrame = pixelLine.CameraDeltaToPreviousFrame;
	}

	public void CopyPixelData()
	{
		this.PixelData = this.PixelData.Copy(0, 0);
	}
}
