using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public partial class MetaDataProperties
{
    /// <summary>
    /// Records how a measurement was captured: the camera values, the scan geometry (resolution in
    /// mm per pixel from the field of view, length and speed of a scan with square pixels), and
    /// what the camera and motors add of their own.
    /// </summary>
    public void Add(Measurement measurement, ICamera camera, InitializedMotors motors, float fieldOfView, int frames,
        FrameCount droppedFrames, string version)
    {
        var resolution = new Resolution(new FieldOfView(fieldOfView), new LineWidth(camera.ImageWidth)).Value;
        Add("Version", version);
        Add("CameraName", camera.GetName);
        Add("CameraType", camera.GetCameraType);
        Add("Frames", frames);
        Add("DroppedFrames", droppedFrames.Value);
        Add("MaxSignal", camera.MaxSignal);
        Add("FrameRate", camera.FrameRate);
        Add("IntegrationTime", camera.IntegrationTime);
        Add("Temperature", camera.Temperature);
        Add("Wavelength", camera.ImageHeight);
        Add("PixelsPerLine", camera.ImageWidth);
        Add("FieldOfView", fieldOfView);
        Add("Resolution", resolution);
        Add("Length", frames * resolution);
        Add("Speed", resolution * camera.FrameRate);
        if (camera is Camera device)
        {
            Add("BaseLineOffset", device.BaseLineOffset);
            device.AddSpecificProperties(this);
        }

        foreach (var motor in motors?.Motors ?? [])
        {
            motor.AddSpecificProperties(this);
        }
    }
}
