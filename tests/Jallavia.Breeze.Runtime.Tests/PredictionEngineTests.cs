/*
 * Drives the real-time prediction path step by step: synthetic camera lines go through
 * RtFramePredictor.Apply into frame stacks, RtObjectIdentification feeds them to a measurement
 * strategy that decides where a measurement ends, and an EvaluateJob runs the workflow evaluation
 * over the ended measurement's stacks and base area. Workflows are written to a per-test temporary
 * folder and registered with the shared MasterCache.Instance before a predictor is built from
 * them. Further tests cover the evaluate worker's queue, the one-shot failure hook, the licence
 * check of BreezeApi and saving results through ApplyChangesHandler.
 */
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.License;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// The evaluation hook is static, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(PredictionEngineTests), DisableParallelization = true)]
public class PredictionEngineCollection;

[Collection(nameof(PredictionEngineTests))]
public class PredictionEngineTests : IDisposable
{
    /// <summary>
    /// Every synthetic line is 8 pixels by 4 bands; Lines, Predictor and the test areas rely on
    /// these same sizes.
    /// </summary>
    private const int Width = 8, Bands = 4;
    private readonly string _folder = Directory.CreateTempSubdirectory("breeze-engine").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static string Workspace([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "JallaviaBreezeRuntime", "workspace");

    /// <summary>
    /// Writes the given graph under a root function of type None, overwriting the same workflow.xml
    /// on each call, and registers the loaded workflow with the shared MasterCache; settings is raw
    /// attribute text and analyses raw XML.
    /// </summary>
    private RtWorkflow Workflow(string graph, string settings = "", string analyses = "")
    {
        var file = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(file, $"""
            <workflow id="w1" name="Objects"><settings {settings}/><analyses>{analyses}</analyses>
            <graph type="evaluation"><function type="None">{graph}</function></graph></workflow>
            """);
        var workflow = new RtWorkflow(file);
        MasterCache.Instance.SetMasterCacheInterface(workflow);
        return workflow;
    }

    /// <summary>
    /// A predictor for 8-pixel, 4-band lines with a signal ceiling of 4095 and RGB from bands 0, 1
    /// and 2, matching the frames Lines makes.
    /// </summary>
    private static RtFramePredictor Predictor(RtWorkflow workflow) => new(BreezeProgressImpl.CreateEmpty(), workflow,
        new WorkflowInfo(false, new FieldOfView(4), new LineWidth(Width), new BandCount(Bands), new MaxSignal(4095)),
        new BandCount(Bands), new LineWidth(Width), BandNames.FromIndex(Bands), new RgbBands(0, 1, 2), new MaxSignal(4095),
        new IntegrationTime.IntegrationTimes(null), null, 1, null);

    /// <summary>
    /// Camera lines numbered from 100, 'x' a pixel of 1000 in every band, '.' one of 0.
    /// </summary>
    private static List<RawFrame> Lines(params string[] rows) => rows.Select((row, line) =>
    {
        var frame = RawHelper.CreateFrame(DataSize.Short, new BandCount(Bands), new LineWidth(Width), BandNames.FromIndex(Bands));
        frame.PixelLine = new PixelLineWithTimestamp(100 + line);
        for (var b = 0; b < Bands; b++)
            for (var p = 0; p < Width; p++)
                frame[b, p] = row[p] == 'x' ? 1000 : 0;
        return frame;
    }).ToList();

    [Fact]
    public void MeasurementsEndByLengthAndLetGoOfTheirLinesWhenHandedOn()
    {
        // Empty lines are enough, as a by-length strategy ends measurements on the line count
        // alone.
        var stacks = Lines(Enumerable.Repeat("........", 7).ToArray()).Select(frame => new RtFrameStack(frame)).ToList();
        var identification = new RtObjectIdentification(new RtWorkflow(), new WorkflowInfo(), new ByLengthMeasurementStrategy(3));

        var ends = stacks.Select(identification.ApplyFrameAndReturnMeasurementEnd).ToList();

        // With a length of 3 the third and sixth lines end measurements; FrameNumber is each
        // measurement's first line, so 100 and 103, and the base area spans the full width over 3
        // lines.
        Assert.Equal(new[] { false, false, true, false, false, true, false }, ends.Select(e => e.MeasurementEnded));
        Assert.Equal((3, 100L, 103L), (ends[2].FrameStackList!.Count, ends[2].FrameNumber, ends[5].FrameNumber));
        Assert.Equal(new RtRectangle(0, 0, Width, 3), ends[2].BaseArea!.BoundingBox);
        // The line after the last end is held until the measurement is ended by force.
        var last = identification.EndMeasurement();
        Assert.Equal((1, 106L), (last.FrameStackList!.Count, last.FrameNumber));
        // Releasing the handed-on list clears the camera frame of its stacks, as stacks[0] then
        // shows.
        ends[2].FrameStackList!.ReleaseFrameStacks();
        Assert.Null(stacks[0].CameraFrame);

        // A measurement without end holds no lines.
        var endless = new RtObjectIdentification(new RtWorkflow(), new WorkflowInfo(), new ByLengthMeasurementStrategy(-1));
        Assert.DoesNotContain(stacks.Skip(3), s => endless.ApplyFrameAndReturnMeasurementEnd(s).MeasurementEnded);
        Assert.False(endless.EndMeasurement().MeasurementEnded);
    }

    [Fact]
    public void AnObjectIsCutFromItsFirstToItsLastLineWithSamplesAndEvaluated()
    {
        var workflow = Workflow("""
            <function type="IntensitySegmentation" id="s1"><param name="min">500</param><param name="max">5000</param>
            <param name="minarea">3</param><function type="DefaultSegmentationPort"/></function>
            """);
        using var predictor = Predictor(workflow);
        var identification = new RtObjectIdentification(workflow, predictor.WorkflowInfo, new ByObjectParallelIdentificationMeasurementStrategy());

        // Each line is predicted alone and its single stack passed on; pixels of 1000 fall inside
        // 500 to 5000, pixels of 0 do not.
        var ends = Lines("........", "xx......", "........", "...xxx..", "..xxxx..", "........", "......xx")
            .Select(line => identification.ApplyFrameAndReturnMeasurementEnd(predictor.Apply([line], new RtReference())[0]))
            .ToList();

        // The two pixels of line 1 are fewer than the minimum area; lines 3 and 4 are the object.
        var end = Assert.Single(ends, e => e.MeasurementEnded);
        Assert.Same(end, ends[5]);
        Assert.Equal((2, 103L), (end.FrameStackList!.Count, end.FrameNumber));

        WorkflowEvaluation? evaluation = null;
        // The evaluation is read right after DoJob returns, so the job runs on the calling thread;
        // the typed nulls pass no white or dark reference.
        new EvaluateJob(new RtFramesAndRefs(end.FrameStackList, (WhiteReference)null!, (DarkReference)null!), end.BaseArea!,
            end.FrameNumber, e => evaluation = e).DoJob(new Resolution(0.5f), predictor.WorkflowInfo);

        Assert.True(evaluation!.FoundSamples);
        var sample = Assert.Single(evaluation.RootSample.ChildList);
        // EndLine 105 is one past the object's last line, and its 3 + 4 = 7 pixels carry the
        // resolution 0.5 given to DoJob.
        Assert.Equal(("s1", 103L, 105L), (sample.SegmentationId, sample.StartLine, sample.EndLine));
        Assert.Equal((7, 0.5f), (sample.SpatialObject.Count, sample.SpatialObject.Resolution));
    }

    [Fact]
    public void FramesSegmentationCutsBlocksOfFramesLinesFromEveryPeriod()
    {
        var workflow = Workflow("""
            <function type="FramesSegmentation" id="s1"><param name="frames">3</param><param name="gap">1</param>
            <function type="DefaultSegmentationPort"/></function>
            """);
        using var predictor = Predictor(workflow);
        var identification = new RtObjectIdentification(workflow, predictor.WorkflowInfo, new ByObjectParallelIdentificationMeasurementStrategy());

        // Lines 100 to 107 with a period of 4: 100 to 102 and 104 to 106 are blocks, 103 and 107 gaps.
        var ends = Lines(Enumerable.Repeat("........", 8).ToArray())
            .Select(line => identification.ApplyFrameAndReturnMeasurementEnd(predictor.Apply([line], new RtReference())[0]))
            .Where(e => e.MeasurementEnded).ToList();

        Assert.Equal([(3, 100L), (3, 104L)], ends.Select(e => (e.FrameStackList!.Count, e.FrameNumber)));
    }

    [Fact]
    public void EvaluateWorkerWaitsUntilEveryQueuedJobHasRun()
    {
        using var predictor = Predictor(Workflow(""));
        // An empty graph suffices, since the counted work happens in the jobs' callbacks.
        var worker = new EvaluateWorker(new Resolution(1), _ => false, predictor.WorkflowInfo);
        var done = 0;
        for (var i = 0; i < 3; i++)
        {
            // Each callback sleeps 100 ms before counting, so done reaches 3 only if WaitOrThrow
            // blocks until every queued job has run; Interlocked covers callbacks run off the test
            // thread.
            worker.QueueJob(new EvaluateJob(new RtFramesAndRefs(new RtFrameStackList(), (WhiteReference)null!, (DarkReference)null!),
                new SpatialRectangleObject(0, 0, Width, 1), 0, _ => { Thread.Sleep(100); Interlocked.Increment(ref done); }));
        }

        worker.WaitOrThrow(CancellationToken.None);

        Assert.Equal(3, done);
        worker.StopAndWaitUntilFinished();
    }

    /// <summary>
    /// The example workflow, with the functions given after its Function, predicting lines of 2 pixels in chunks of 2.
    /// </summary>
    private (RtWorkflow, WorkflowInfo, RtFramePredictor, BandNames) Example(string afterFunction = "")
    {
        var file = Path.Combine(_folder, "example.xml");
        // The text must match the workspace file exactly, line feeds and indentation included, or
        // Replace leaves the workflow unchanged.
        File.WriteAllText(file, File.ReadAllText(Path.Combine(Workspace(), "Data", "Runtime", "ExampleIndex.xml"))
            .Replace("</function>\n    </function>\n  </graph>", "</function>" + afterFunction + "\n    </function>\n  </graph>"));
        var workflow = new RtWorkflow(file);
        MasterCache.Instance.SetMasterCacheInterface(workflow);
        // Sixteen bands at 500 + 30 i nm, from 500 to 950, so 650 nm is band 5 and 800 nm band 10,
        // the bands the example index reads.
        var bands = BandNames.FromSemiColonSeparatedWavelengthList(string.Join(";", Enumerable.Range(0, 16).Select(i => 500 + 30 * i)));
        var info = new WorkflowInfo(false, new FieldOfView(2), new LineWidth(2), new BandCount(16), bands, new RgbBands(0, 1, 2), new MaxSignal(4095));
        return (workflow, info, new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), workflow, info, new BandCount(16), new LineWidth(2),
            bands, new RgbBands(0, 1, 2), new MaxSignal(4095), new IntegrationTime.IntegrationTimes(null), null, 2, null), bands);
    }

    [Fact]
    public void ExampleWorkflowGivesItsIndexPerPixelAndTheObjectCarriesItsDescriptor()
    {
        var (workflow, info, predictor, bands) = Example();
        using var _ = predictor;

        // B650 is band 5 and B800 band 10: pixel 0 gives (300 - 100) / 400 = 0.5, pixel 1 (300 - 200) / 500 = 0.2.
        var lines = Enumerable.Range(0, 2).Select(line =>
        {
            var frame = RawHelper.CreateFrame(DataSize.Short, new BandCount(16), new LineWidth(2), bands);
            frame.PixelLine = new PixelLineWithTimestamp(line);
            (frame[5, 0], frame[10, 0], frame[5, 1], frame[10, 1]) = (100, 300, 200, 300);
            return frame;
        }).ToList();
        var stacks = predictor.Apply(lines, new RtReference());
        var index = stacks[0].ModelFrame("a1")!;
        // Rounding to 4 places absorbs float error in the per-pixel index.
        Assert.Equal((0.5f, 0.2f), (MathF.Round(index[0, 0], 4), MathF.Round(index[0, 1], 4)));

        var identification = new RtObjectIdentification(workflow, info, new ByLengthMeasurementStrategy(2));
        // A length of 2 ends the measurement on the second line, so the last end holds both lines.
        var end = stacks.Select(identification.ApplyFrameAndReturnMeasurementEnd).ToList()[^1];
        WorkflowEvaluation? evaluation = null;
        new EvaluateJob(new RtFramesAndRefs(end.FrameStackList!, (WhiteReference)null!, (DarkReference)null!), end.BaseArea!,
            end.FrameNumber, e => evaluation = e).DoJob(new Resolution(1), info);
        var nodes = predictor.AnalyseTree.GetDescriptorNodes(workflow.SegmentationLevel, false);
        var predictionObject = new PredictionObject(0, evaluation!.RootSample, end.FrameStackList!, nodes, false, false);
        // The object's index is that of its average spectrum: (300 - 150) / 450.
        var descriptor = Assert.Single(predictionObject.ValueDescriptors);
        // The mean of the per-pixel indices would be 0.35; 1/3 shows the value comes from the mean
        // spectrum, B650 (100 + 200) / 2 = 150 against B800 300.
        Assert.Equal(1 / 3f, descriptor.Value, 4);
    }

    [Fact]
    public void ALogActionAfterTheExampleFunctionWritesARowWithItsValueForEachMeasurement()
    {
        var log = Path.Combine(_folder, "log.csv");
        var (workflow, info, predictor, bands) = Example($"<function type=\"LogAction\"><param name=\"file\">{log}</param></function>");
        using var _ = predictor;
        // A single frame count of 2 gives the strategy its measurement length, so each loop pass
        // below ends one measurement.
        info.FrameCounts = [2];
        var identification = new RtObjectIdentification(workflow, info, info.CreateMeasurementStrategy(workflow, 0));

        // Two measurements of two lines: B650 100 then 200 against B800 300.
        foreach (var b650 in new[] { 100, 200 })
        {
            var lines = Enumerable.Range(0, 2).Select(_ => RawHelper.CreateFrame(DataSize.Short, new BandCount(16), new LineWidth(2), bands)).ToList();
            // Both pixels get the same values, so the measurements' indices are (300 - 100) / 400
            // = 0.5 and then (300 - 200) / 500 = 0.2.
            lines.ForEach(frame => (frame[5, 0], frame[10, 0], frame[5, 1], frame[10, 1]) = (b650, 300, b650, 300));
            var end = predictor.Apply(lines, new RtReference()).Select(identification.ApplyFrameAndReturnMeasurementEnd).ToList()[^1];
            // The callback ignores the evaluation; the LogAction writes its row during DoJob.
            new EvaluateJob(new RtFramesAndRefs(end.FrameStackList!, (WhiteReference)null!, (DarkReference)null!), end.BaseArea!,
                end.FrameNumber, _ => { }).DoJob(new Resolution(1), info);
        }

        // Column 1 of each row after the header holds one measurement's value, in the order the
        // measurements were evaluated.
        var rows = File.ReadAllLines(log).Select(row => row.Split(';')).ToList();
        Assert.Equal(["Timestamp", "Function"], rows[0]);
        Assert.Equal([0.5f, 0.2f], rows.Skip(1).Select(row => MathF.Round(float.Parse(row[1], System.Globalization.CultureInfo.InvariantCulture), 4)));
    }

    [Fact]
    public void TheTestHookFailsTheNextEvaluationOnce()
    {
        var evaluation = new WorkflowEvaluation(new FunctionTreeNode(), new Resolution(1), null);
        var framesAndRefs = new RtFramesAndRefs(new RtFrameStackList(), (WhiteReference)null!, (DarkReference)null!);
        var area = new SpatialRectangleObject(0, 0, Width, 1);

        // The flag is static, so it arms the next Analyse on any evaluation, which is why this
        // collection runs its tests one at a time.
        WorkflowEvaluation.IntegrationTestThrowNpeOnNext = true;

        Assert.Throws<NullReferenceException>(() => evaluation.Analyse(framesAndRefs, 0, area));
        // The throw uses the flag up, so this call runs; with no frames and a bare tree node it
        // finds no samples.
        evaluation.Analyse(framesAndRefs, 0, area);
        Assert.False(evaluation.FoundSamples);
    }

    [Fact]
    public void BreezeApiRefusesToPredictWithoutAVerifiedLicence()
    {
        // A fresh BreezeLicense is not verified, so constructing the API throws.
        Assert.Throws<BreezeLicense.LicenseException>(() => new BreezeApi(new BreezeLicense(), new RtWorkflow(),
            new WorkflowInfo(), _ => { }, null, 0, _ => { }));
    }

    [Fact]
    public void ApplyingChangesToTheExampleMeasurementSavesTheObjectItFinds()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "scan")).FullName;
        // Copies the simulator example so Perform writes its results into the temporary folder,
        // not the workspace.
        foreach (var file in Directory.GetFiles(Path.Combine(Workspace(), "Data", "Simulator")))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        // The segmentation keeps pixels whose index a1 exceeds 0.5 (&gt; is the escaped >), and d1
        // computes the same normalised difference of 800 and 650 nm on the object; the model lists
        // all 16 band wavelengths.
        var workflow = Workflow("""
            <function type="ModelExpressionSegmentation" id="s1"><param name="analyse">a1</param><param name="expression">INDEX&gt;0.5</param>
            <function type="DefaultSegmentationPort"><function type="Function" id="d1"><param name="analyse">a1</param>
            <param name="expression"><expression>(B800 - B650) / (B800 + B650)</expression></param></function></function></function>
            """, "convertto=\"None\" segmentationlevel=\"1\"", """
            <analyse id="a1" name="Index" method="QuantificationExpression" version="1"><property id="p1" name="Index" min="-1" max="1"/>
            <model bands="500;530;560;590;620;650;680;710;740;770;800;830;860;890;920;950"/></analyse>
            """);

        // Perform evaluates and saves into the folder, which is then loaded afresh so the checks
        // read what was written.
        ApplyChangesHandler.Perform(BreezeProgressImpl.CreateEmpty(), [new Measurement(workflow, folder)]);

        // The object cut from lines 10 to 29 is a child of the measurement, and the vegetation
        // found in it (columns 8 to 23) is its object.
        var saved = new Measurement(folder, workflow);
        var cut = Assert.Single(saved.RootSample.ChildList);
        var found = Assert.Single(cut.ChildList);
        Assert.Equal("s1", found.SegmentationId);
        // One average value for each of the 16 bands.
        Assert.Equal(16, found.SamplePath.GetAverageProfile()!.Length);
        // Only pixels with an index above 0.5 were kept, and a normalised difference of
        // non-negative bands is at most 1.
        Assert.InRange(found.DescriptorHolder["d1"], 0.5f, 1f);
        Assert.True(File.Exists(saved.ThumbnailFile()));
    }
}
