/*
 * Finds and loads measurements from folders or file paths, reporting progress and counting frames
 * for each one that has data. Folders go through GetOrCreateMeasurement, which loads a saved
 * measurement.xml, creates one from measurement.raw, or throws. External paths must be existing
 * files with an accepted ENVI extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public class MeasurementHelper
{
    /// <summary>
    /// Returns the first measurement in list order that has data, or null.
    /// </summary>
    public static Measurement FirstMeasurementWithData(List<Measurement> measurements)
    {
        foreach (var measurement in measurements)
        {
            if (measurement.HasData())
                return measurement;
        }

        return null;
    }

    /// <summary>
    /// Searches all subfolders, and each folder containing measurement.xml is loaded. Any load
    /// error stops the whole call.
    /// </summary>
    public static List<Measurement> GetMeasurements(string folder, RtWorkflow workflow)
    {
        var measurements = new List<Measurement>();
        var measurementFiles = Directory.GetFiles(folder, "measurement.xml", SearchOption.AllDirectories);
        foreach (var file in measurementFiles)
        {
            var directoryInfo = Directory.GetParent(file);
            measurements.Add(new Measurement(directoryInfo.FullName, workflow));
        }

        return measurements;
    }

    /// <summary>
    /// Paths are trimmed. Folders without data are dropped silently, but progress still advances
    /// for them, so the step count always equals folders.Count.
    /// </summary>
    public static List<Measurement> LoadMeasurements(IBreezeProgress progress, List<String> folders, RtWorkflow workflow, PerformanceLogger performanceLogger)
    {
        var measurements = new List<Measurement>();
        progress.InfoText = "Loading measurement(s)";
        progress.SetMaximumAndReset(folders.Count);

        foreach (var folder in folders)
        {
            var measurement = GetOrCreateMeasurement(workflow, folder.Trim());
            if (measurement.HasData())
            {
                measurements.Add(measurement);
                performanceLogger.AddFrames(measurement.RawFile.ReadHeader().FrameCount.Value);
            }

            progress.IncStep();
        }

        return measurements;
    }

    /// <summary>
    /// A saved measurement.xml takes precedence over a bare measurement.raw.
    /// </summary>
    private static Measurement GetOrCreateMeasurement(RtWorkflow workflow, string folder)
    {
        if (File.Exists(Path.Combine(folder, "measurement.xml")))
            return new Measurement(folder, workflow);
        if (File.Exists(Path.Combine(folder, "measurement.raw")))
            return new Measurement(workflow, folder);
        throw new Exception(folder + " is no Breeze folder with measurement.xml and measurement.raw/hdr files");
    }

    /// <summary>
    /// External files are plain ENVI files; otherwise each path is a file of a Breeze measurement
    /// folder, which is loaded as such.
    /// </summary>
    public static List<Measurement> LoadMeasurementFiles(IBreezeProgress progress, List<String> paths, RtWorkflow workflow, string outputFolder, bool external, PerformanceLogger performanceLogger)
    {
        var measurements = new List<Measurement>();
        progress.InfoText = "Loading measurement(s)";
        progress.SetMaximumAndReset(paths.Count);

        foreach (var path in paths)
        {
            var measurement = external ? GetOrCreateMeasurementFile(workflow, path.Trim(), outputFolder)
                : GetOrCreateMeasurement(workflow, Path.GetDirectoryName(Path.GetFullPath(path.Trim()))!);
            if (measurement.HasData())
            {
                measurements.Add(measurement);
                performanceLogger.AddFrames(measurement.RawFile.ReadHeader().FrameCount.Value);
            }

            progress.IncStep();
        }

        return measurements;
    }

    private static Measurement GetOrCreateMeasurementFile(RtWorkflow workflow, string path, string outputFolder)
    {
        // The path must exist and pass the extension check.
        if (File.Exists(path) && IsValidEnviFile(path))
        {
            var folder = Path.GetDirectoryName(path);
            var baseName = Path.GetFileNameWithoutExtension(path);
            var ext = GetFileExtensionWithoutDot(path);
            return new Measurement(workflow, folder, baseName, ext, outputFolder);
        }

        throw new Exception(path + " is no valid Breeze measurement path");
    }

    public static bool IsValidEnviFile(string filePath)
    {
        // The empty entry accepts files with no extension, and the comparison ignores case, so
        // "scan.BIL" matches "bil".
        var validExtensions = new[] { "raw", "bil", "bip", "bsq", "img", "bin", "dat", "envi", "zalnetia", "" };
        var extension = Path.GetExtension(filePath)?.TrimStart('.');
        foreach (var validExtension in validExtensions)
        {
            if (string.Equals(validExtension, extension, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static string GetFileExtensionWithoutDot(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        // "scan.raw" gives "raw"; a file with no extension gives "".
        if (extension.Length > 0 && extension.StartsWith(".")) return extension.Substring(1);
        return extension;
    }

    /// <summary>
    /// Returns the first non-None type in list order rather than a combination: if the first is
    /// OnlyWhite and the second is Both, the result is OnlyWhite.
    /// </summary>
    public static RtFramePredictor.ReferenceTypeEnum AnyMeasurementHasReferences(List<Measurement> measurements)
    {
        foreach (var measurement in measurements)
        {
            var referenceType = measurement.ReferenceType();
            if (!referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.None)) return referenceType;
        }

        return RtFramePredictor.ReferenceTypeEnum.None;
    }
}
