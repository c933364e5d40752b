using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Breeze.Api.MultiCamera.MultiCamera;

namespace Jallavia.Hardware.ZalneTia;

/// <summary>
/// Merges the measurements that ZalneTia line scanners record side by side as separate files into
/// one measurement, as the ScaleUp multi camera mode would have recorded it: the bands of each
/// camera follow those of the one before, in list order, and every camera is scaled up by nearest
/// neighbour to the widest line and to the most frames.
/// </summary>
public static class ZalneTiaMerge
{
    public static void Merge(IBreezeProgress progress, RtWorkflow workflow, List<Measurement> measurements, string outputFolder)
    {
        progress.InfoText = "Merging";
        var headers = measurements.Select(m => m.RawFile.ReadHeader()).ToList();
        var lineWidth = new LineWidth(headers.Max(h => h.LineWidth.Value));
        var frameCount = headers.Max(h => h.FrameCount.Value);
        var bandNames = new BandNames(headers.SelectMany(h => h.BandNames));
        var rgbBands = headers[0].RgbBandsOrDefault();
        var output = new Measurement(workflow, outputFolder);
        var properties = output.MetaDataProperties;
        properties.Add("MultiCameraMode", MultiCameraMode.ScaleUp.ToString());
        properties.Add("Frames", frameCount);
        properties.Add("Wavelength", bandNames.Count);
        properties.Add("PixelsPerLine", lineWidth.Value);
        for (var i = 0; i < measurements.Count; i++)
        {
            // Metadata keys are 1-based, as MultiCamera writes them.
            var name = $"Camera{i + 1}";
            var metaData = measurements[i].MetaDataProperties;
            properties.Add($"{name}CameraName", metaData.GetValue("CameraName", measurements[i].Name));
            properties.Add($"{name}Wavelength", headers[i].BandCount.Value);
            properties.Add($"{name}PixelsPerLine", headers[i].LineWidth.Value);
            properties.Add($"{name}RgbBands", string.Join(";", headers[i].RgbBandsOrDefault().Array()));
            if (metaData.GetNumberNullIfMissing("MaxSignal") is { } maxSignal)
            {
                properties.Add($"{name}MaxSignal", maxSignal);
            }
        }

        var sources = measurements.Select(m => m.RawFile.ReadFrames()).ToList();
        var merged = new FloatFrame(bandNames.ToBandCount(), lineWidth, bandNames);
        progress.SetMaximumAndReset(frameCount);
        using (var writer = new RawFileFrameWriter(Path.Combine(outputFolder, output.BaseName + ".raw"), merged.Rows, lineWidth, DataSize.Float32Bit))
        {
            for (var f = 0; f < frameCount && !progress.IsAborted(); f++)
            {
                MergeInto(merged, sources.Select(frames => (Frame)frames[(int)((long)f * frames.Count / frameCount)]).ToList());
                writer.WriteFrame(merged);
                progress.IncStep(1);
            }
        }

        new RawHeader(null, new FrameCount(frameCount), merged.Rows, lineWidth, DataSize.Float32Bit, rgbBands, bandNames)
            .Save(Path.Combine(outputFolder, output.BaseName + ".hdr"));

        // A reference is merged only when every camera has one.
        var darks = measurements.Select(Dark).ToList();
        if (darks.All(d => d != null))
        {
            WriteReference(outputFolder, "darkref_" + output.BaseName, darks.OfType<Frame>().ToList(), merged, rgbBands, "Dark reference");
        }

        var whites = measurements.Select(m => (Frame?)m.WhiteReference?.Average()).ToList();
        if (whites.All(w => w != null))
        {
            WriteReference(outputFolder, "whiteref_" + output.BaseName, whites.OfType<Frame>().ToList(), merged, rgbBands, "White reference");
        }

        output.Save();
        measurements.ForEach(m => m.CleanUp());
    }

    /// <summary>
    /// The dark reference file, or else the background a ZalneTia camera stores in the binary
    /// header of its files.
    /// </summary>
    private static Frame? Dark(Measurement measurement)
    {
        if (measurement.DarkReference != null)
        {
            return measurement.DarkReference.Average();
        }

        var header = measurement.RawFile.ReadHeader().HeaderOffset > 0 ? measurement.ZalneTiaHeader : null;
        return header != null && Device.Devices.Cameras.ZalneTiaHelper.HasData(header.background) ? RefFrame.CreateHeaderFrame(header.background, header, true) : null;
    }

    private static void WriteReference(string folder, string name, List<Frame> frames, FloatFrame merged, RgbBands rgbBands, string description)
    {
        var reference = new FloatFrame(merged.Rows, merged.Columns, merged.BandNames);
        MergeInto(reference, frames);
        RawFileWriter.WriteFramesAndHeader(folder, name, [reference], merged.BandNames, rgbBands, description);
    }

    /// <summary>
    /// Source pixel p * width / merged width goes to pixel p; with 384 pixels merged into 1024, for
    /// example, pixels 0 to 2 take source pixel 0.
    /// </summary>
    private static void MergeInto(FloatFrame merged, List<Frame> sources)
    {
        var width = merged.Columns.Value;
        var bandOffset = 0;
        foreach (var source in sources)
        {
            var sourceWidth = source.Columns.Value;
            for (var b = 0; b < source.Rows.Value; b++)
            {
                for (var p = 0; p < width; p++)
                {
                    merged[bandOffset + b, p] = source[b, (int)((long)p * sourceWidth / width)];
                }
            }

            bandOffset += source.Rows.Value;
        }
    }
}
