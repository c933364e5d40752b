/*
 * Writes a workflow XML around a graph and analyses given by each test, loads it as an RtWorkflow
 * and registers it in the static MasterCache. It then turns text rows into reflectance frames, one
 * character a pixel through Spectra. EvaluateJob runs the tree over a rectangle covering every row
 * and passes the resulting WorkflowEvaluation to a callback, which Evaluate returns. The tests
 * read descriptors from the root sample and its child objects. Setting the MasterCache inside
 * Evaluate affects every other user of it.
 */
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;
using SkiaSharp;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// Analysis trees read from workflow XML and evaluated over frames made here; MasterCache is
/// static, so these run with the prediction engine tests.
/// </summary>
[Collection(nameof(PredictionEngineTests))]
public class TreeEvaluationTests : IDisposable
{
    /// <summary>
    /// Every row string must be exactly this many characters long.
    /// </summary>
    private const int Width = 8;
    private static readonly BandNames Bands = new(["500", "600", "700", "800"]);
    private readonly string _folder = Directory.CreateTempSubdirectory("breeze-tree").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Four values per character, one for each of the bands 500, 600, 700 and 800.
    /// </summary>
    private static readonly Dictionary<char, float[]> Spectra = new()
    {
        ['.'] = [0, 0, 0, 0],
        ['a'] = [0.2f, 0.2f, 0.2f, 0.6f],
        ['b'] = [0.5f, 0.3f, 0.5f, 0.5f],
        ['m'] = [0.8f, 0.4f, 0.6f, 0.8f],
    };

    /// <summary>
    /// Builds the workflow's tree as a camera session's predictor does (on its own copy) and
    /// evaluates it over reflectance lines (one character a pixel, see Spectra) at a resolution of 0.5.
    /// </summary>
    private WorkflowEvaluation Evaluate(string graph, string analyses, string[] rows, Func<RtWorkflow, Measurement>? measurement = null)
    {
        var file = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(file, $"""
            <workflow id="w1" name="Tree"><settings/><analyses>{analyses}</analyses>
            <graph type="evaluation"><function type="None">{graph}</function></graph></workflow>
            """);
        var workflow = new RtWorkflow(file);
        // This must happen before the predictor and the evaluation job use the workflow, because
        // they reach it through the MasterCache.
        MasterCache.Instance.SetMasterCacheInterface(workflow);
        var info = new WorkflowInfo(false, new FieldOfView(4), new LineWidth(Width), new BandCount(4), Bands, new RgbBands(0, 1, 2), new MaxSignal(1))
        {
            CloneAnalyseTree = true
        };
        using var predictor = new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), workflow, info, new BandCount(4), new LineWidth(Width),
            Bands, new RgbBands(0, 1, 2), new MaxSignal(1), new IntegrationTime.IntegrationTimes(null), null, 1, null);

        var frames = new RtFrameStackList();
        foreach (var row in rows)
        {
            // One frame per row: 4 bands by 8 pixels, filled band by band from the character's
            // spectrum.
            var frame = new RtFrame(new BandCount(4), new LineWidth(Width), Bands, 1);
            for (int x = 0; x < Width; x++)
                for (int b = 0; b < 4; b++)
                    frame[b, x] = Spectra[row[x]][b];
            frames.Add(new RtFrameStack(null) { ReflectanceFrame = frame });
        }
        WorkflowEvaluation? evaluation = null;
        // Both references are null; the measurement, if any, is built from the loaded workflow.
        new EvaluateJob(new RtFramesAndRefs(frames, (WhiteReference)null!, (DarkReference)null!, measurement?.Invoke(workflow)),
            new SpatialRectangleObject(0, 0, Width, rows.Length), 0, e => evaluation = e).DoJob(new Resolution(0.5f), info);
        return evaluation!;
    }

    /// <summary>
    /// Keeps pixels with intensity 0.25 to 1 and no minimum area. The tags are left open, so every
    /// graph that uses it must add the two closing function tags.
    /// </summary>
    private const string Objects = """<function type="IntensitySegmentation" id="s1"><param name="min">0.25</param><param name="max">1</param><param name="minarea">0</param><function type="DefaultSegmentationPort">""";

    [Fact]
    public void FunctionDescriptorComputesItsFormulaPerObjectAndSummariesFoldTheChildren()
    {
        // The "aa" block makes a 2x2 object and the "bbb" block a 3x2 object.
        var evaluation = Evaluate(Objects + """
            <function type="Function" id="d1"><param name="analyse">a1</param><param name="expression"><expression>(B800 - B600) / (B800 + B600) + AREA</expression></param></function>
            </function></function>
            <function type="Summary" id="d2"><param name="id">d1</param><param name="summary">average</param></function>
            <function type="CountEntry" id="d3"><param name="id">s1</param></function>
            """, """<analyse id="a1" name="Index" method="QuantificationExpression" version="1"><property id="p1" name="Index"/></analyse>""",
            ["aa..bbb.", "aa..bbb."]);

        var objects = evaluation.RootSample.ChildList;
        // a: (0.6 - 0.2) / 0.8 plus 4 pixels of 0.25; b: (0.5 - 0.3) / 0.8 plus 6 pixels of 0.25.
        Assert.Equal(2, objects.Count);
        Assert.Equal(0.5f + 1f, objects[0].DescriptorHolder["d1"], 5);
        Assert.Equal(0.25f + 1.5f, objects[1].DescriptorHolder["d1"], 5);
        // The average of 1.5 and 1.75 is 1.625.
        Assert.Equal((1.5f + 1.75f) / 2, evaluation.RootSample.DescriptorHolder["d2"], 5);
        Assert.Equal(2, evaluation.RootSample.DescriptorHolder["d3"]);
    }

    [Fact]
    public void ByClassSummariesBandMathAndAbsorptionFeaturesOfTheRegistry()
    {
        var evaluation = Evaluate(Objects + """
            <function type="ExpressionClassification" id="c1"><param name="analyse">a1</param>
            <param name="expression"><expression class="Big">AREA &gt; 1</expression><expression class="Small">AREA &lt;= 1</expression></param></function>
            </function></function>
            <function type="AreaByClass" id="d1"><param name="id">c1</param><param name="class">Big</param></function>
            <function type="CountEntryByClass" id="d2"><param name="id">c1</param><param name="class">Small</param></function>
            <function type="BandMath" id="d3"><param name="expression">(B800 - B600) / (B800 + B600)</param></function>
            <function type="Mwl" id="d4"><param name="from">500</param><param name="to">800</param></function>
            <function type="DominantMineral" id="d5"><param name="features">600;800;500;700</param></function>
            """, """
            <analyse id="a1" name="Size" method="ClassificationExpression" version="1"><category id="k1" name="Size">
            <class name="Small" value="1"/><class name="Big" value="2"/></category>
            <model><rtmodel><modules><module name="Base"/></modules></rtmodel></model></analyse>
            """, ["mm..mmm.", "mm..mmm."]);

        var root = evaluation.RootSample.DescriptorHolder;
        // Objects of 4 and 6 pixels of 0.25: only the second is Big (1.5), the first is Small.
        Assert.Equal([1, 2], evaluation.RootSample.ChildList.Select(c => c.DescriptorHolder["c1"]));
        // Only the 6-pixel object is Big, so the area for Big is 6 × 0.25 = 1.5.
        Assert.Equal(1.5f, root["d1"], 5);
        Assert.Equal(1, root["d2"]);
        // The root's average is m scaled: band math and continuum removal do not see the scale.
        Assert.Equal((0.8f - 0.4f) / (0.8f + 0.4f), root["d3"], 5);
        // Continuum 0.8 from 500 to 800: 600 is deepest (0.4 / 0.8). Of 600-800 (no dip) and
        // 500-700 (0.4 below a continuum of 0.7 at 600) the second is deeper.
        Assert.Equal(600, root["d4"]);
        Assert.Equal(1, root["d5"]);
    }

    [Fact]
    public void ManualSegmentationTakesTheDrawnSamplePathsOfItsIdClippedToTheArea()
    {
        // The three blank rows give an area 8 wide and 3 high; the objects come from the drawn
        // samples alone.
        var evaluation = Evaluate("""
            <function type="ManualSegmentation" id="s1"><function type="DefaultSegmentationPort"/></function>
            """, "", ["........", "........", "........"], workflow =>
        {
            var measurement = new Measurement(workflow);
            // Adds a sample under the measurement's root with the given segmentation id and one
            // polygon for each path.
            Sample Drawn(string? segmentationId, params List<SKPoint>[] paths)
            {
                var sample = new Sample();
                sample.SegmentationId = segmentationId;
                foreach (var path in paths) sample.SamplePath.Paths.Add(path);
                measurement.RootSample.AddChild(sample);
                return sample;
            }
            List<SKPoint> Box(float left, float top, float right, float bottom) =>
                [new(left, top), new(right, top), new(right, bottom), new(left, bottom)];
            // Two paths of one sample: a 2x2 square and a square reaching past the right edge.
            Drawn("s1", Box(0, 0, 2, 2), Box(6, 1, 10, 3));
            Drawn(null, Box(3, 0, 4, 1));
            // This sample covers the whole area but carries a different id.
            Drawn("other", Box(0, 0, 8, 3));
            return measurement;
        });

        var objects = evaluation.RootSample.ChildList;
        Assert.Equal(2, objects.Count);
        // The 2x2 square gives 4 pixels and the second square, clipped from 6..10 to 6..8 across
        // rows 1..3, gives 4 more: 8 in all, with bounds 0,0 to 8,3.
        Assert.Equal((8, new RtRectangle(0, 0, 8, 3)), (objects[0].SpatialObject.Count, objects[0].SpatialObject.BoundingBox));
        // The sample without an id becomes the second object, while the "other" sample is left
        // out.
        Assert.Equal((1, new RtRectangle(3, 0, 1, 1)), (objects[1].SpatialObject.Count, objects[1].SpatialObject.BoundingBox));
    }
}
