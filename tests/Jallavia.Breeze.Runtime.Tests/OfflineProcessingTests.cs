/*
 * Runs the offline commands GenerateThumbnail and TransformData, and CoreReg's depth calculation,
 * on stored measurements. Each test works on its own copy of the example Simulator folder under a
 * temporary root. CopyExample copies that folder's files into a named subfolder of the root, and
 * Args wraps anonymous arguments as JSON with an empty progress. The Frames and Header helpers
 * reread the raw and header files a command leaves behind. Dispose deletes the whole root, so
 * copies, backups and merged outputs go with it.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Runtime.RemoteAccess.Commands;
using Jallavia.Hardware.Device;
using SkiaSharp;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// The offline jobs on stored measurements, run as the command server runs them, on copies of the
/// example measurement of the example workspace. Neither command touches the runtime on these
/// paths.
/// </summary>
public class OfflineProcessingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("breeze-offline").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the example is found
    /// relative to the source tree rather than the build output.
    /// </summary>
    private static string FindExample([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "JallaviaBreezeRuntime", "workspace", "Data", "Simulator");

    private string CopyExample(string name)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        foreach (var file in Directory.GetFiles(FindExample()))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        return folder;
    }

    private static CommandArgs Args(object arguments) =>
        new(JsonSerializer.Serialize(arguments), progress: BreezeProgressImpl.CreateEmpty());

    private static void Transform(object arguments) => new TransformData().Execute(Args(arguments), null!);

    private static List<RawFrame> Frames(string folder, string name = "measurement") =>
        new RawFile(Path.Combine(folder, name + ".raw")).ReadFrames();

    private static RawHeader Header(string folder, string name = "measurement") => new(Path.Combine(folder, name + ".hdr"));

    [Fact]
    public void GenerateThumbnailWritesOnePngRowPerFrameBesideTheRawFile()
    {
        var folder = CopyExample("scan");
        var command = new GenerateThumbnail();

        var result = command.Execute(Args(new { RawFilePath = Path.Combine(folder, "measurement.raw"), BadPixels = "4;3", ExtractDarkIfNotExists = true }), null!);

        Assert.Equal(Path.Combine(folder, "measurement_raw.png"), result.Message);
        using var png = SKBitmap.Decode(result.Message);
        // The example has 40 frames of 32 pixels, so the image is 32 wide and, with one row per
        // frame, 40 high.
        Assert.Equal((32, 40), (png.Width, png.Height));
        // A raw path that doesn't exist fails with FileNotFoundException rather than giving an
        // empty result.
        Assert.Throws<FileNotFoundException>(() => command.Execute(Args(new { RawFilePath = Path.Combine(folder, "missing.raw") }), null!));
    }

    [Fact]
    public void MaxEndDepthOfAGroupStartsTheRegistrationAtItsLoggedStartDepth()
    {
        var group = Path.Combine(_root, "group");
        // The group holds one subfolder with only a measurement.xml: a resolution of 2, a logged
        // start depth of 500 and one core area from 0 to 3.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(group, "core")).FullName, "measurement.xml"),
            "<measurement><metadata><property name=\"Resolution\">2</property></metadata><settings><logging><startDepth>500</startDepth></logging></settings>" +
            "<depth version=\"1\"><line><area type=\"Core\" start=\"0\" end=\"3\" /></line></depth></measurement>");
        // 500 pixels of 2 mm are 1 m, and the core area adds its 3.
        Assert.Equal(4, CoreReg.GetMaxEndDepth([new Group(group)]), 6);
    }

    [Fact]
    public void SpectrumCropKeepsTheBandRangeInTheMeasurementAndItsReferencesAfterABackup()
    {
        var folder = CopyExample("scan");
        var before = Frames(folder);

        Transform(new { Method = "SpectrumCrop", Folders = new[] { folder }, Band = "2;5", ConvertTo = "NoConversion" });

        // Band "2;5" keeps bands 2 to 5 inclusive, four of the sixteen, and the band names follow
        // the kept bands.
        Assert.Equal(new[] { "560", "590", "620", "650" }, Header(folder).BandNames);
        // Band indices shift down by the crop start, so old band 4 of frame 7, pixel 9 is now band
        // 2.
        Assert.Equal(before[7][4, 9], Frames(folder)[7][2, 9]);
        Assert.Equal(4, Header(folder, "darkref_measurement").BandCount.Value);
        // The backup folder keeps the uncropped 16-band header.
        Assert.Equal(16, Header(Path.Combine(folder, "backup")).BandCount.Value);
        Assert.ThrowsAny<Exception>(() => Transform(new { Method = "SpectrumCrop", Folders = new[] { Path.Combine(_root, "missing") }, Band = "2;5" }));
    }

    [Fact]
    public void TransformDataConvertsWithTheReferencesOnceBeforeRotating()
    {
        var folder = CopyExample("scan");
        var (raw, dark, white) = (Frames(folder), Frames(folder, "darkref_measurement"), Frames(folder, "whiteref_measurement"));
        float Average(List<RawFrame> frames, int band, int pixel) => frames.Average(f => f[band, pixel]);

        Transform(new { Method = "RotateRight", Folders = new[] { folder }, Backup = false });

        // Rotating right swaps the sizes: 32 pixels by 40 frames become 40 pixels by 32 frames.
        Assert.Equal((40, 32), (Header(folder).LineWidth.Value, Header(folder).FrameCount.Value));
        // Old frame 7, pixel 5 becomes new frame 5, pixel 40 - 1 - 7, as reflectance.
        var expected = (raw[7][3, 5] - Average(dark, 3, 5)) / (Average(white, 3, 5) - Average(dark, 3, 5));
        Assert.Equal(expected, Frames(folder)[5][3, 32], 4);
        // The dark reference raw file is gone after the conversion.
        Assert.False(File.Exists(Path.Combine(folder, "darkref_measurement.raw")));
    }

    [Fact]
    public void ZalneTiaMergeStacksTheBandsOfEachCameraAndRefusesAnExistingOutput()
    {
        // Both camera folders are copies of the same example. The second is cropped to bands 1 to
        // 4 first, so its band count differs from the first's 16.
        var (first, second) = (CopyExample("scan_VNIR"), CopyExample("scan_SWIR"));
        Transform(new { Method = "SpectrumCrop", Folders = new[] { second }, Band = "1;4", ConvertTo = "NoConversion", Backup = false });
        var merge = new { Method = "MergeSeparateFilesZalneTia", Folders = new[] { first, second }, MeasurementName = "scan" };

        Transform(merge);

        // The merged measurement is written to the root beside the input folders, under
        // MeasurementName.
        var merged = Path.Combine(_root, "scan");
        Assert.Equal((20, 32, 40), (Header(merged).BandCount.Value, Header(merged).LineWidth.Value, Header(merged).FrameCount.Value));
        // The second camera's bands follow the first's 16, so its band 0 becomes merged band 16.
        Assert.Equal(Frames(second)[7][0, 9], Frames(merged)[7][16, 9]);
        Assert.Equal(20, Header(merged, "whiteref_measurement").BandCount.Value);
        // Camera2Wavelength reads 4, matching the second measurement's 4 bands.
        Assert.Equal(4, new Measurement(merged, new RtWorkflow()).MetaDataProperties.GetNumberInt("Camera2Wavelength"));
        // Merging again fails with IOException because the output folder now exists.
        Assert.Throws<IOException>(() => Transform(merge));
    }
}
