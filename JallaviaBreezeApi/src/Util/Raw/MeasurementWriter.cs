using System.Text;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Records the measurements of a prediction session loaded with a group folder. Every evaluation
/// ends a measurement; a saved one becomes a folder of the group named after the measurement
/// (and the camera of a multi-camera session), "_1", "_2", ... added while the name is taken. It
/// holds the camera lines of the evaluation as measurement.raw/.hdr, the white and dark
/// references it was predicted with, a thumbnail of the predicted lines and measurement.xml.
/// </summary>
public class MeasurementWriter
{
    private readonly LoadWorkflowCommand _command;
    private readonly ICamera _camera;
    private readonly WorkflowInfo _workflowInfo;
    private readonly string _name;
    private readonly object _lock = new();
    private RtWorkflow? _workflow;
    private RtFramePredictor? _predictor;
    private MeasurementImageWriter.Live? _thumbnail;
    private int _index;

    public MeasurementWriter(LoadWorkflowCommand command, ref ICamera camera, RtWorkflow? workflow, WorkflowInfo workflowInfo,
        string tempPath, string cameraName, Action<Measurement> callback)
    {
        _command = command;
        _camera = camera;
        _workflow = workflow;
        _workflowInfo = workflowInfo;
        var name = string.IsNullOrEmpty(command.MeasurementName) ? "Measurement" : command.MeasurementName;
        _name = string.IsNullOrEmpty(cameraName) ? name : name + "_" + cameraName;
        Callback = callback;
    }

    /// <summary>
    /// Called with each saved measurement, on the thread that evaluated it.
    /// </summary>
    public Action<Measurement>? Callback { get; set; }

    public void Init(RtFramePredictor predictor)
    {
        _predictor = predictor;
        _workflow ??= predictor.Workflow;
        lock (_lock)
        {
            _thumbnail = NewThumbnail();
        }
    }

    /// <summary>
    /// The predicted frames are pooled and reused by later lines, so each line goes into the
    /// thumbnail as soon as it is predicted.
    /// </summary>
    public void Apply(RtFrameStack frameStack)
    {
        lock (_lock)
        {
            _thumbnail!.AddFrame(frameStack.ReferenceOrRawFrame!);
        }
    }

    /// <summary>
    /// A measurement with lines is saved when the command saves all data, otherwise only when
    /// samples were found in it. One that is not saved drops its thumbnail rows.
    /// </summary>
    public bool ShouldSave(WorkflowEvaluation evaluation)
    {
        if ((_command.SaveData || evaluation.FoundSamples) && evaluation.FrameAndRefs.Frames.Count > 0)
        {
            return true;
        }

        lock (_lock)
        {
            _thumbnail = NewThumbnail();
        }
        return false;
    }

    public void SaveMeasurement(WorkflowEvaluation evaluation, Camera camera, InitializedMotors motors)
    {
        var framesAndRefs = evaluation.FrameAndRefs;
        var frames = framesAndRefs.Frames.Select(s => s.CameraFrame!).ToList();
        var measurement = new Measurement(_workflow!, NextFolder());
        var binaryHeader = camera.BinaryHeader;
        if (binaryHeader != null)
        {
            binaryHeader.numberOfFrames = frames.Count;
        }

        var extra = new StringBuilder();
        camera.AddHeaderValues(extra, binaryHeader);
        var description = RawFileWriter.CreateDefaultDescription(camera, _workflow!.ProjectId, extra.Length > 0 ? extra : null);
        var bandNames = BandNames.FromCamera(camera);
        var rgbBands = RgbBands.FromCamera(camera);
        RawFileWriter.WriteFramesAndHeader(measurement.Folder, measurement.BaseName, frames, bandNames, rgbBands, description,
            zalneTiaHeader: binaryHeader);
        // Named as Measurement finds its references: whiteref_measurement.raw, darkref_measurement.raw.
        WriteReference(framesAndRefs.WhiteReference, measurement.Folder, "whiteref_" + measurement.BaseName, bandNames, rgbBands, description);
        WriteReference(framesAndRefs.DarkReference, measurement.Folder, "darkref_" + measurement.BaseName, bandNames, rgbBands, description);

        measurement.MetaDataProperties.Add(measurement, camera, motors, _workflowInfo.FieldOfView.Value, frames.Count, new FrameCount(0),
            _workflowInfo.RuntimeVersion);
        measurement.RootSample = evaluation.RootSample;
        measurement.PerformMeasurementDescriptors(framesAndRefs);
        lock (_lock)
        {
            // Adds the thumbnail's bands and range to the metadata, so it comes before Save.
            _thumbnail!.Finish(measurement);
            _thumbnail = NewThumbnail();
        }
        measurement.Save();
        Callback?.Invoke(measurement);
    }

    /// <summary>
    /// Drops the thumbnail rows of the lines after the last measurement end.
    /// </summary>
    public void CleanUp()
    {
        lock (_lock)
        {
            _thumbnail = null;
        }
    }

    private MeasurementImageWriter.Live NewThumbnail() =>
        new(_predictor!.LineWidth, _workflowInfo.RgbBands, _workflowInfo.MaxSignalForVisualization, _workflow!.Histogram.Update(_camera));

    private string NextFolder()
    {
        var folder = Path.Combine(_command.GroupFolder!, _name);
        while (Directory.Exists(folder))
        {
            folder = Path.Combine(_command.GroupFolder!, $"{_name}_{++_index}");
        }
        return folder;
    }

    private static void WriteReference(SpectralReference? reference, string folder, string name, BandNames bandNames, RgbBands rgbBands,
        string description)
    {
        if (reference == null)
        {
            return;
        }

        RawFileWriter.WriteFramesAndHeader(folder, name, reference.ReadFrames(), bandNames, rgbBands, reference.Description ?? description,
            referenceTarget: reference.ReferenceTarget, zalneTiaHeader: reference.ZalneTiaHeader);
    }
}
