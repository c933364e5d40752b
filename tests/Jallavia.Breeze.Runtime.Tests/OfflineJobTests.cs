using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// The offline jobs on copies of the example measurement, run as the command server runs them on a
/// runtime over a copy of the example workspace (without a licence).
/// </summary>
public class OfflineJobTests : IDisposable
{
    private readonly string _workspace = RuntimeServerTests.CopyExampleWorkspace(
        RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort());
    private readonly string _root = Directory.CreateTempSubdirectory("breeze-jobs").FullName;
    private readonly Runtime _runtime;

    public OfflineJobTests()
    {
        _runtime = CommandTests.RuntimeOver(_workspace);
    }

    public void Dispose()
    {
        _runtime.Dispose();
        Directory.Delete(_workspace, true);
        Directory.Delete(_root, true);
    }

    private string Workflow => Path.Combine(_workspace, "Data", "Runtime", "ExampleIndex.xml");

    private static string Example([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "JallaviaBreezeRuntime", "workspace", "Data", "Simulator");

    private string CopyExample(string name)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        foreach (var file in Directory.GetFiles(Example()))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        return folder;
    }

    private CommandResult Run(string command, object arguments) =>
        CommandTests.Run(_runtime, command, "," + JsonSerializer.Serialize(arguments).TrimStart('{').TrimEnd('}'));

    private static void AssertDone(CommandResult result) => Assert.True(result.Success, result.Error + ": " + result.Message);

    private static void AssertRefused(CommandResult result, string error, string message)
    {
        Assert.False(result.Success);
        Assert.Equal(error, result.Error);
        Assert.True(result.Message.Contains(message), result.Error + ": " + result.Message);
    }

    private static List<RawFrame> Frames(string folder, string name = "measurement") =>
        new RawFile(Path.Combine(folder, name + ".raw")).ReadFrames();

    private static RawHeader Header(string folder, string name = "measurement") => new(Path.Combine(folder, name + ".hdr"));

    private static float Average(List<RawFrame> frames, int band, int pixel) => frames.Average(f => f[band, pixel]);

    // (B800 - B650) / (B800 + B650), or another formula of the two, of the mean reflectance of the pixels
    // in the frames (800 nm is band 10, 650 nm band 5), to 3 places.
    private static float Index(string folder, Range frames, Range pixels, Func<float, float, float>? formula = null)
    {
        var (raw, dark, white) = (Frames(folder), Frames(folder, "darkref_measurement"), Frames(folder, "whiteref_measurement"));
        var area = (from f in raw.Take(frames) from p in Enumerable.Range(0, 32).Take(pixels) select (f, p)).ToList();
        float Reflectance(int band) => area.Average(x => (x.f[band, x.p] - Average(dark, band, x.p)) / (Average(white, band, x.p) - Average(dark, band, x.p)));
        return (float)Math.Round((formula ?? ((b800, b650) => (b800 - b650) / (b800 + b650)))(Reflectance(10), Reflectance(5)), 3);
    }

    private static IEnumerable<XElement> Samples(string folder) => XDocument.Load(Path.Combine(folder, "measurement.xml")).Descendants("sample");

    private static XElement TheObject(string folder) => Assert.Single(Samples(folder), e => e.Attribute("segmentation")?.Value == "s1");

    private static float Value(XElement sample, string id) => (float)Math.Round(float.Parse(sample.Elements("descriptors").Elements()
        .Single(d => d.Attribute("id")!.Value == id).Attribute("value")!.Value, System.Globalization.CultureInfo.InvariantCulture), 3);

    // The example index on the objects whose mean reflectance is above 0.34 (the example has one
    // from frame 10 to 29, pixel 8 to 23), with the functions given before the segmentation and
    // before the index.
    private string ObjectsWorkflow(string rootFunctions = "", string objectFunctions = "")
    {
        var workflow = Path.Combine(_root, "objects.xml");
        File.WriteAllText(workflow, File.ReadAllText(Workflow).Replace("segmentationlevel=\"0\"", "segmentationlevel=\"1\"")
            .Replace("<function type=\"Function\" id=\"d1\">", rootFunctions + "<function type=\"IntensitySegmentation\" id=\"s1\"><param name=\"min\">0.34</param>" +
                "<param name=\"max\">1</param><param name=\"minarea\">3</param><function type=\"DefaultSegmentationPort\">" + objectFunctions + "<function type=\"Function\" id=\"d1\">")
            .Replace("</function>\n    </function>\n  </graph>", "</function></function></function>\n    </function>\n  </graph>"));
        return workflow;
    }

    [Fact]
    public void ApplyChangesPredictsEachFormOfItsMeasurementsAndSavesTheirXml()
    {
        var (first, second, third) = (CopyExample("a"), CopyExample("b"), CopyExample("c"));
        var external = Directory.CreateDirectory(Path.Combine(_root, "external")).FullName;
        File.Copy(Path.Combine(first, "measurement.raw"), Path.Combine(external, "scan.raw"));
        File.Copy(Path.Combine(first, "measurement.hdr"), Path.Combine(external, "scan.hdr"));
        var output = Path.Combine(_root, "output");
        var workflow = ObjectsWorkflow();

        AssertDone(Run("ApplyChanges", new { XmlFile = workflow, FoldersList = new[] { first } }));
        AssertDone(Run("ApplyChanges", new { XmlFile = workflow, Folders = second + ";" + third }));
        AssertDone(Run("ApplyChanges", new { XmlFile = workflow, Files = new[] { Path.Combine(external, "scan.raw") }, OutputFolder = output, External = true }));

        // The saved measurement is named after its folder, converted as the workflow says (the external
        // file has no references, so it stays unconverted), with the ceiling of the raw values in the
        // RGB bands (7, 3, 0) as its maximum signal, its object with the index of its reflectance, and
        // a thumbnail of its own frames.
        var maxSignal = Frames(first).Max(f => new[] { 7, 3, 0 }.Max(b => Enumerable.Range(0, 32).Max(p => f[b, p])));
        foreach (var (folder, name, convertedTo) in new[] { (first, "a", "Reflectance"), (second, "b", "Reflectance"), (third, "c", "Reflectance"), (external, "scan", "None") })
        {
            var saved = XDocument.Load(Path.Combine(folder, (name.Length == 1 ? "measurement" : name) + ".xml")).Root!;
            Assert.Equal(name, saved.Attribute("name")!.Value);
            var metadata = saved.Element("metadata")!.Elements().ToDictionary(e => e.Attribute("name")!.Value, e => e.Value);
            Assert.Equal(convertedTo, metadata["ConvertedTo"]);
            Assert.Equal(maxSignal, float.Parse(metadata["MaxSignal"], System.Globalization.CultureInfo.InvariantCulture), 0.01);
            var objects = saved.Descendants("sample").Where(e => e.Attribute("segmentation")?.Value == "s1");
            Assert.Equal(convertedTo == "None" ? [] : new[] { Index(folder, 15..16, 12..13) },
                objects.Select(o => (float)Math.Round(float.Parse(o.Descendants("descriptor").Single().Attribute("value")!.Value, System.Globalization.CultureInfo.InvariantCulture), 3)));
            using var png = SKBitmap.Decode(Path.Combine(folder, (name.Length == 1 ? "measurement" : name) + ".png"));
            Assert.Equal((32, 40), (png.Width, png.Height));
        }

        AssertRefused(Run("ApplyChanges", new { XmlFile = workflow, FoldersList = new[] { Path.Combine(_root, "missing") } }),
            "UnknownError", "is no Breeze folder with measurement.xml");
        AssertRefused(Run("ApplyChanges", new { XmlFile = workflow, Files = new[] { Path.Combine(external, "missing.raw") }, External = true }),
            "UnknownError", "is no valid Breeze measurement path");
    }

    [Fact]
    public void ApplyChangesMeasuresTheWholeScanItsLineRangesAndItsObjectsInTheUnitOfTheFieldOfView()
    {
        var folder = CopyExample("fov");
        var workflow = ObjectsWorkflow("<function type=\"SpatialDescriptor\" id=\"sp0\" />", "<function type=\"SpatialDescriptor\" id=\"sp1\" />");
        AssertDone(Run("ApplyChanges", new { XmlFile = workflow, FoldersList = new[] { folder } }));
        // A field of view of 64 over the example's 32 pixels makes a pixel 2 wide, so an area 4 per pixel.
        var xml = Path.Combine(folder, "measurement.xml");
        var saved = XDocument.Load(xml);
        saved.Root!.Element("metadata")!.Add(new XElement("property", new XAttribute("name", "FieldOfView"), "64"));
        saved.Save(xml);
        AssertDone(Run("ApplyChanges", new { XmlFile = workflow, FoldersList = new[] { folder } }));

        // The whole scan (32 x 40 pixels), the line range above the object (20 lines) and the object (16 x 20).
        var areas = XDocument.Load(xml).Descendants("descriptor").Where(d => d.Attribute("id")!.Value.StartsWith("sp"))
            .Select(d => float.Parse(d.Attribute("value")!.Value, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal([1280f * 4, 640f * 4, 320f * 4], areas);
    }

    [Fact]
    public void ApplyChangesEvaluatesTheMeasurementStillRunningAtTheLastLineFromTheLinesAsTheyCameIn()
    {
        // The example workflow has no segmentation: its whole scan of 40 lines, over eight chunks of 5, is one measurement.
        var folder = CopyExample("scan");
        AssertDone(Run("ApplyChanges", new { XmlFile = Workflow, FoldersList = new[] { folder } }));
        Assert.Equal(Index(folder, .., ..), Value(Samples(folder).First(), "d1"));
        // The saved root spectrum is the mean reflectance of the whole scan.
        var profile = Samples(folder).First().Element("settings")!.Element("averageprofile")!.Value.Split(' ');
        Assert.Equal(Index(folder, .., .., (b800, _) => b800), (float)Math.Round(float.Parse(profile[10], System.Globalization.CultureInfo.InvariantCulture), 3));
        // Without references, of the raw lines.
        var raw = CopyExample("raw");
        foreach (var reference in Directory.GetFiles(raw, "*ref_measurement.*")) File.Delete(reference);
        AssertDone(Run("ApplyChanges", new { XmlFile = Workflow, FoldersList = new[] { raw } }));
        var rawFrames = Frames(raw);
        float Mean(int band) => rawFrames.Average(f => Enumerable.Range(0, 32).Average(p => f[band, p]));
        Assert.Equal((float)Math.Round((Mean(10) - Mean(5)) / (Mean(10) + Mean(5)), 3), Value(Samples(raw).First(), "d1"));

        // Cut after line 24, the object of lines 10 to 29 reaches the last line.
        var cut = CopyExample("cut");
        File.WriteAllText(Path.Combine(cut, "measurement.hdr"), File.ReadAllText(Path.Combine(cut, "measurement.hdr")).Replace("lines = 40", "lines = 25"));
        File.WriteAllBytes(Path.Combine(cut, "measurement.raw"), File.ReadAllBytes(Path.Combine(cut, "measurement.raw"))[..(25 * 16 * 32 * 2)]);
        AssertDone(Run("ApplyChanges", new { XmlFile = ObjectsWorkflow(), FoldersList = new[] { cut } }));
        Assert.Equal(Index(cut, 15..16, 12..13), Value(TheObject(cut), "d1"));
    }

    [Fact]
    public void TwoFunctionsBesideEachOtherGiveTheirOwnValues()
    {
        var folder = CopyExample("two");
        var workflow = ObjectsWorkflow("", "<function type=\"Function\" id=\"d2\"><param name=\"analyse\">a1</param><param name=\"type\">Pixels</param>" +
            "<param name=\"expression\"><expression>B800 / B650</expression></param></function>");
        AssertDone(Run("ApplyChanges", new { XmlFile = workflow, FoldersList = new[] { folder } }));
        var found = TheObject(folder);
        Assert.Equal((Index(folder, 10..30, 8..24), Index(folder, 10..30, 8..24, (b800, b650) => b800 / b650)), (Value(found, "d1"), Value(found, "d2")));
    }

    private CommandResult Transform(string method, string folder, object? more = null)
    {
        var arguments = JsonSerializer.SerializeToNode(new { Method = method, Folders = new[] { folder }, Backup = false, ConvertTo = "NoConversion" })!.AsObject();
        if (more != null)
        {
            foreach (var (key, value) in JsonSerializer.SerializeToNode(more)!.AsObject().ToList())
            {
                arguments[key] = value!.DeepClone();
            }
        }

        return Run("TransformData", arguments);
    }

    [Fact]
    public void TransformDataMethodsNotYetCoveredChangeTheMeasurementAsNamed()
    {
        var folder = CopyExample("scan");
        var before = Frames(folder);

        AssertDone(Transform("RotateLeft", folder));
        // Old frame 7, pixel 5 becomes new frame 32 - 1 - 5, pixel 7.
        Assert.Equal((40, 32), (Header(folder).LineWidth.Value, Header(folder).FrameCount.Value));
        Assert.Equal(before[7][3, 5], Frames(folder)[26][3, 7]);
        AssertDone(Transform("RotateRight", folder));
        Assert.Equal(before[7][3, 5], Frames(folder)[7][3, 5]);

        AssertDone(Transform("SpectrumMask", folder, new { Band = "0;15" }));
        Assert.Equal(14, Header(folder).BandCount.Value);
        Assert.Equal(before[7][1, 9], Frames(folder)[7][0, 9]);
        Assert.Equal(14, Header(folder, "whiteref_measurement").BandCount.Value);

        AssertDone(Transform("Smooth", folder));
        // The median of the 3 x 3 pixels and frames around frame 7, pixel 9.
        var around = from f in new[] { 6, 7, 8 } from p in new[] { 8, 9, 10 } select before[f][2, p];
        Assert.Equal(around.Order().ElementAt(4), Frames(folder)[7][1, 9]);

        var dark = Frames(folder, "darkref_measurement");
        AssertDone(Transform("CompressReferences", folder));
        Assert.Equal(1, Header(folder, "darkref_measurement").FrameCount.Value);
        Assert.Equal(Average(dark, 4, 9), Frames(folder, "darkref_measurement")[0][4, 9], 3);

        // A second detector repeating 620 and 650 nm: the overlap is cut and the bands after it scaled.
        File.WriteAllText(Path.Combine(folder, "measurement.hdr"), File.ReadAllText(Path.Combine(folder, "measurement.hdr"))
            .Replace("wavelength = {530, 560, 590, 620, 650, 680,", "wavelength = {530, 560, 590, 620, 650, 620,"));
        var jumped = Frames(folder)[7];
        AssertDone(Transform("DetectorJump", folder));
        Assert.Equal(12, Header(folder).BandCount.Value);
        // The references, read through the measurement's DarkReference and WhiteReference, are cut alike.
        Assert.Equal((12, 12), (Header(folder, "darkref_measurement").BandCount.Value, Header(folder, "whiteref_measurement").BandCount.Value));
        // The file keeps its 16-bit integers.
        Assert.Equal(MathF.Floor(jumped[6, 9] * jumped[3, 9] / jumped[5, 9]), Frames(folder)[7][4, 9]);
        Assert.Equal("True", new Measurement(folder, new RtWorkflow()).MetaDataProperties.GetValue("DetectorJumpAdjustment"));

        AssertRefused(Transform("MergeSeparateFiles", folder, new { XmlFile = Workflow }), "InvalidLicense", "");
        AssertRefused(Transform("RotateLeft", Path.Combine(_root, "missing")), "UnknownError", "is no Breeze folder with measurement.xml");
    }

    [Fact]
    public void MergeAndReRenderAreRefusedWithoutALicenceOrAMeasurementAndTrainMachineLearningAnswersItsStub()
    {
        var (first, second) = (CopyExample("scan_1"), CopyExample("scan_2"));
        var rgb = Path.Combine(_root, "rgb.xml");
        File.WriteAllText(rgb, File.ReadAllText(Workflow).Replace("segmentationlevel=\"0\" />", "segmentationlevel=\"0\"><predictionmode mode=\"Rgb\" /></settings>"));

        // Merge replays the measurements through simulator cameras that its own runtime initialises.
        // ReRender draws with the analyses of the workflow loaded in the runtime, and loading one
        // builds the licensed BreezeApi, so without a licence it answers an error before streaming.
        AssertRefused(Run("Merge", new { XmlFile = Workflow, Folders = new[] { first, second }, Type = "ScaleUp", OutputFile = Path.Combine(_root, "merged") }),
            "InvalidLicense", "");
        AssertRefused(Run("Merge", new { XmlFile = Workflow, Folders = new[] { first, Path.Combine(_root, "missing") }, Type = "ScaleUp", OutputFile = Path.Combine(_root, "merged") }),
            "UnknownError", "is no Breeze folder with measurement.xml");
        Assert.False(Directory.Exists(Path.Combine(_root, "merged")));
        AssertRefused(Run("ReRender", new { XmlFile = rgb, Folder = first, VisualizationVariable = "Gray#10" }), "UnknownError", "");
        AssertRefused(Run("ReRender", new { XmlFile = rgb, Folder = Path.Combine(_root, "missing"), VisualizationVariable = "Gray#10" }),
            "UnknownError", "is no Breeze folder with measurement.xml");
        Assert.Equal("Results:100", Run("TrainMachineLearning", new { HiddenLayers = 2, NumberOfClasses = 3, NumberOfEpochs = 10 }).Message);
    }
}
