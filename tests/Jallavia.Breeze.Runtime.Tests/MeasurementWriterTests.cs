/*
 * Runs the measurement writer end to end against a stub line camera and the example workflow.
 * Synthetic camera lines go through an RtFramePredictor, and each resulting frame stack is handed
 * to the writer. A workflow evaluation then decides whether the measurement is saved, and the
 * saved folder is read back from disk. Start builds the writer and predictor for one session,
 * Session.Predict and Evaluate produce the stacks and evaluation, and Save checks ShouldSave
 * before saving. The tests cover saved data, references, thumbnail and metadata, the save rule,
 * and the naming of consecutive measurements.
 */
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Runtime.Tests;

public class MeasurementWriterTests : IDisposable
{
    /// <summary>
    /// Each test measurement has 3 lines of 16 bands by 64 pixels.
    /// </summary>
    private const int Lines = 3, Bands = 16, Pixels = 64;
    /// <summary>
    /// Each test instance gets its own group folder, removed in Dispose together with everything
    /// saved into it.
    /// </summary>
    private readonly string _group = Directory.CreateTempSubdirectory("breeze-group").FullName;
    private readonly LineCamera _camera = new();
    /// <summary>
    /// Loaded from the example workflow file located relative to this source file.
    /// </summary>
    private readonly RtWorkflow _workflow = new(ExampleWorkflow());

    /// <summary>
    /// CallerFilePath fills source with the path of this source file, so the workflow is found
    /// independently of the working directory.
    /// </summary>
    private static string ExampleWorkflow([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "JallaviaBreezeRuntime", "workspace", "Data", "Runtime", "ExampleIndex.xml");

    /// <summary>
    /// Every predictor made by Start is kept here so Dispose can release it.
    /// </summary>
    private readonly List<RtFramePredictor> _predictors = [];

    public void Dispose()
    {
        _predictors.ForEach(p => p.Dispose());
        Directory.Delete(_group, true);
    }

    /// <summary>
    /// Fixed-geometry camera: 64 pixels wide, 16 bands high, maximum signal 4095, wavelengths 500,
    /// 530, ... 950. Its capture methods do nothing because the lines are built by CameraLines.
    /// </summary>
    private sealed class LineCamera : Camera
    {
        public override float IntegrationTime { get; set; } = 5;
        public override float FrameRate { get; set; } = 100;
        public override int ImageWidth => Pixels;
        public override int ImageHeight => Bands;
        public override string Wavelengths => string.Join(";", Enumerable.Range(0, Bands).Select(b => 500 + 30 * b));
        public override float MaxSignal => 4095;
        public override float Temperature => 30;
        public override DataSize DataSize => DataSize.Short;
        public override Interleave Interleave => Interleave.Bil;
        public override string GetName => "Line camera";
        public override string GetCameraType => "Test";
        public override bool Shutter => false;
        public override void OpenShutter() { }
        public override void CloseShutter() { }
        public override void Initialize(CommandArgs arguments) { }
        public override void PreCaptureFrames() { }
        public override void CaptureFrame() { }
        public override void PostCaptureFrames() { }
    }

    /// <summary>
    /// Holds one writer and predictor pair together with the list their saves are reported to.
    /// </summary>
    private sealed class Session(MeasurementWriter writer, RtFramePredictor predictor, List<Measurement> saved)
    {
        public MeasurementWriter Writer => writer;
        public List<Measurement> Saved => saved;

        /// <summary>
        /// Predicts the lines and hands each to the writer as the prediction session does; the
        /// stacks are what the measurement holds.
        /// </summary>
        public RtFrameStackList Predict(List<RawFrame> lines)
        {
            var stacks = new RtFrameStackList();
            // Each stack goes to the writer before it is collected, in the order the predictor
            // yields them.
            foreach (var stack in predictor.Apply(lines, new RtReference()))
            {
                writer.Apply(stack);
                stacks.Add(stack);
            }
            return stacks;
        }

        /// <summary>
        /// The evaluation of the measurement, with one object found in it when foundSamples.
        /// </summary>
        public WorkflowEvaluation Evaluate(RtFrameStackList stacks, bool foundSamples, WhiteReference? white = null,
            DarkReference? dark = null)
        {
            // Evaluates the root analysis over one rectangle covering all pixels and all predicted
            // lines; missing references are passed as null.
            var evaluation = new WorkflowEvaluation(predictor.AnalyseTree.Root, new Resolution(1), predictor.WorkflowInfo);
            evaluation.AnalyseRoot(new RtFramesAndRefs(stacks, white!, dark!, null, (Camera)predictor.WorkflowInfo.Camera),
                new SpatialRectangleObject(0, 0, Pixels, stacks.Count));
            if (foundSamples)
            {
                // A child sample under the root counts as a found object for the save rule.
                evaluation.RootSample.AddChild(new Sample());
            }
            return evaluation;
        }
    }

    private static float Value(int line, int band, int pixel) => 100 * line + 10 * band + pixel;

    private List<RawFrame> CameraLines(float offset = 0) => Enumerable.Range(0, Lines).Select(l =>
    {
        var frame = RawHelper.CreateFrame(DataSize.Short, new BandCount(Bands), new LineWidth(Pixels), BandNames.FromCamera(_camera));
        frame.PixelLine = new PixelLineWithTimestamp(l + 1);
        for (var b = 0; b < Bands; b++)
            for (var p = 0; p < Pixels; p++)
                frame[b, p] = offset + Value(l, b, p);
        return frame;
    }).ToList();

    private Session Start(bool saveData, string cameraName = "")
    {
        // UseReferences is off; when references are wanted, they are handed to the evaluation
        // directly.
        var command = new LoadWorkflowCommand { GroupFolder = _group, MeasurementName = "Run", SaveData = saveData, UseReferences = false };
        var saved = new List<Measurement>();
        ICamera camera = _camera;
        var workflowInfo = new WorkflowInfo(camera, command);
        // The workflow's nodes find their analyses through the master cache, as the workflow handler sets it.
        MasterCache.Instance.SetMasterCacheInterface(_workflow);
        // The camera is passed by ref, hence the ICamera local; saves are reported through
        // saved.Add.
        var writer = new MeasurementWriter(command, ref camera, _workflow, workflowInfo, _group, cameraName, saved.Add);
        var predictor = new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), _workflow, workflowInfo, new BandCount(Bands),
            new LineWidth(Pixels), BandNames.FromCamera(_camera), RgbBands.FromCamera(_camera), new MaxSignal(_camera.MaxSignal),
            new IntegrationTime.IntegrationTimes(null), null, Lines, null);
        _predictors.Add(predictor);
        // Links the writer to this predictor, so it can only run after the predictor exists.
        writer.Init(predictor);
        return new Session(writer, predictor, saved);
    }

    private static void Save(Session session, WorkflowEvaluation evaluation)
    {
        // Fails the test early if the writer would not save this evaluation.
        Assert.True(session.Writer.ShouldSave(evaluation));
        session.Writer.SaveMeasurement(evaluation, evaluation.FrameAndRefs.Camera, evaluation.FrameAndRefs.Motors);
    }

    [Fact]
    public void SavedMeasurementReadsBackWithItsReferencesThumbnailAndXml()
    {
        var session = Start(saveData: true);
        // Three white lines offset by 1000 and a single dark line.
        var white = new WhiteReference(CameraLines(1000));
        var dark = new DarkReference(CameraLines().Take(1).ToList());

        Save(session, session.Evaluate(session.Predict(CameraLines()), false, white, dark));

        var saved = Assert.Single(session.Saved);
        // The first measurement of a session takes the plain measurement name.
        Assert.Equal(Path.Combine(_group, "Run"), saved.Folder);
        // Reopens the folder from disk rather than using the object the writer reported.
        var measurement = new Measurement(saved.Folder, _workflow);
        Assert.Equal((saved.Uid, "Run"), (measurement.Uid, measurement.Name));
        Assert.Equal((Lines, "Line camera"), (measurement.MetaDataProperties.GetNumberInt("Frames"), measurement.MetaDataProperties.GetValue("CameraName")));
        var header = measurement.RawFile.ReadHeader();
        Assert.Equal((Lines, Bands, Pixels), (header.FrameCount!.Value, header.BandCount.Value, header.LineWidth.Value));
        Assert.Equal(BandNames.FromCamera(_camera), header.BandNames);
        var frames = measurement.RawFile.ReadFrames();
        Assert.Equal(Value(2, 3, 4), frames[2][3, 4]);
        Assert.Equal(1000 + Value(1, 2, 0), measurement.WhiteReference.ReadFrames()[1][2, 0]);
        Assert.Single(measurement.DarkReference.ReadFrames());
        Assert.True(File.Exists(measurement.ThumbnailFile()));
    }

    [Fact]
    public void MeasurementsAreSavedWhenAllDataIsAskedForOrSamplesWereFound()
    {
        var all = Start(saveData: true);
        // With saveData, a measurement without samples is still saved.
        Assert.True(all.Writer.ShouldSave(all.Evaluate(all.Predict(CameraLines()), foundSamples: false)));
        // With no lines, nothing is saved even when a sample was found.
        Assert.False(all.Writer.ShouldSave(all.Evaluate(new RtFrameStackList(), foundSamples: true)));

        var found = Start(saveData: false);
        // Without saveData, only a measurement with a found sample is saved.
        Assert.False(found.Writer.ShouldSave(found.Evaluate(found.Predict(CameraLines()), foundSamples: false)));
        Save(found, found.Evaluate(found.Predict(CameraLines()), foundSamples: true));
        // The lines of the measurement that was not saved are not in the thumbnail of the next one.
        using var thumbnail = SKBitmap.Decode(Assert.Single(found.Saved).ThumbnailFile());
        // The thumbnail height equals the 3 lines of the saved measurement alone.
        Assert.Equal(Lines, thumbnail.Height);
    }

    [Fact]
    public void ConsecutiveMeasurementsGetFreeNamesAndTheCallbackCanBeReplaced()
    {
        var session = Start(saveData: true);
        // The first save is reported to the original callback.
        Save(session, session.Evaluate(session.Predict(CameraLines()), false));
        var replaced = new List<Measurement>();
        // Later saves are reported only to the replacement callback.
        session.Writer.Callback = replaced.Add;
        Save(session, session.Evaluate(session.Predict(CameraLines()), false));
        Save(session, session.Evaluate(session.Predict(CameraLines()), false));
        var camera = Start(saveData: true, cameraName: "2");
        // A second session in the same group folder, with camera name 2.
        Save(camera, camera.Evaluate(camera.Predict(CameraLines()), false));

        Assert.Equal(["Run"], session.Saved.Select(m => m.Name));
        // Each later save takes the next free index: Run_1, then Run_2.
        Assert.Equal(["Run_1", "Run_2"], replaced.Select(m => m.Name));
        // A camera of a multi-camera session adds its name, and then takes the next free index.
        Assert.Equal(["Run_2_1"], camera.Saved.Select(m => m.Name));
    }
}
