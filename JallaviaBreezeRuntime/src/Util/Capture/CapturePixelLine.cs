/*
 * Collects camera pixel lines into pooled RawFrames and, on Stop, writes them to disk as one
 * measurement. Add and Stop share the frame list as their lock, and the _stopped flag makes Add a
 * no-op once Stop has run. Stop saves measurement metadata and the raw file plus header,
 * optionally renders a thumbnail, then hands every frame back for reuse and disposes the frame
 * pool. Subclasses hook in through AddLocal, CurrentFolder, OnObject and the overridable write
 * method, and they use GetNewMeasurementImageWriter for their own images.
 */
using NLog;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Workflows;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Jallavia.Breeze.Runtime.Util.Capture;

public abstract class CapturePixelLine
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Also serves as the lock object that serializes Add and Stop.
    /// </summary>
    private readonly List<RawFrame> _frames = [];

    private readonly InitializedMotors _motors;
    private readonly float _fieldOfView;
    private readonly LineWidth _lineWidth;
    private readonly WorkflowHandler _workflowHandler;
    /// <summary>
    /// Frame pool with room for maxFrameCount entries; its factory creates frames sized from the
    /// camera's data size, height (as band count) and width.
    /// </summary>
    private readonly RtConcurrentQueue<RawFrame> _frameQueue;
    private readonly string _version;

    /// <summary>
    /// Set in the constructor only when a workflow exists; otherwise GetNewMeasurementImageWriter
    /// creates it on first use.
    /// </summary>
    private MaxValueForVisualization _maxValueForVisualization = null!;
    private bool _stopped;
    private string? _projectId;

    /// <summary>
    /// Caches the first non-null project id; a null result is looked up again on the next read.
    /// </summary>
    protected string ProjectId => _projectId ??= _workflowHandler.Workflow?.ProjectId;

    protected readonly RgbBands RgbBands;
    protected readonly BandNames BandNames;
    protected readonly ICamera Camera;
    protected readonly bool GenerateThumbnail;

    protected string RawDescription => RawFileWriter.CreateDefaultDescription(Camera, ProjectId);
    protected string RootFolder { get; }

    protected CapturePixelLine(string rootFolder, ICamera camera, InitializedMotors motors, float fieldOfView, WorkflowHandler workflowHandler, int maxFrameCount = 10, bool generateThumbnail = false)
    {
        Camera = camera;
        _motors = motors;
        _fieldOfView = fieldOfView;

        if (workflowHandler.Workflow != null)
        {
            _projectId = workflowHandler.Workflow.ProjectId;
            _maxValueForVisualization = new MaxValueForVisualization(workflowHandler.Workflow.HasReferenceValues, workflowHandler.WorkflowInfo.ReferenceType, new(Camera.MaxSignal), Camera.IsXrayCamera(), max: workflowHandler.Workflow.MaxSignalForReferences);
        }
        _workflowHandler = workflowHandler;
        GenerateThumbnail = generateThumbnail;

        RootFolder = rootFolder;
        RgbBands = RgbBands.FromCamera(Camera);
        BandNames = BandNames.FromCamera(Camera);

        _version = BreezeRuntimeUtil.GetVersionStr();

        _lineWidth = new LineWidth(Camera.ImageWidth);
        // The factory captures the camera so that later frames match its current dimensions.
        _frameQueue = new RtConcurrentQueue<RawFrame>(maxFrameCount, () => RawHelper.CreateFrame(camera.DataSize, new BandCount(camera.ImageHeight), new LineWidth(camera.ImageWidth), BandNames.FromCamera(camera), camera.ImageWidth));
    }

    /// <summary>
    /// The frame is copied using the camera's interleave and byte order. AddLocal receives the
    /// whole accumulated list and runs while the lock is still held.
    /// </summary>
    public virtual void Add(PixelLineWithTimestamp frame, bool forceAdd = false)
    {

        lock (_frames)
        {
            if (_stopped)
            {
                return;
            }

            var rawFrame = _frameQueue.DequeueOrCreate();

            rawFrame.CopyFromBuffer(frame, Camera.Interleave, Camera.ByteOrder);

            _frames.Add(rawFrame);
            AddLocal(_frames);
        }
    }

    protected virtual void AddLocal(List<RawFrame> frames)
    {
    }

    /// <summary>
    /// Setting _stopped first, inside the lock, makes any Add that runs later return without
    /// adding. With no frames collected, the method returns before clearing and disposing the frame
    /// queue.
    /// </summary>
    public void Stop()
    {
        lock (_frames)
        {
            _stopped = true;
            if (_frames.Count <= 0)
            {
                return;
            }

            var measurement = WriteFramesAndHeaderAndXmlToDisk(CurrentFolder, _frames);

            if (GenerateThumbnail)
            {
                var measurementImageWriter = new MeasurementImageWriter(Camera, null, null);
                measurementImageWriter.Add(_frames.AsReadOnly());
                measurementImageWriter.NormalizeAndWriteToDisk(measurement);
            }

            // Frames are handed back for reuse only after both the raw file and the thumbnail have
            // consumed them.
            _frames.ForEach(f => f.Reuse());
            _frames.Clear();
        }
        _frameQueue.Clear();
        _frameQueue.Dispose();
    }

    protected MeasurementImageWriter GetNewMeasurementImageWriter(SKRect? boundingBox = null)
    {
        // This path reads Workflow directly, so it depends on a workflow being present by then.
        _maxValueForVisualization ??= new MaxValueForVisualization(_workflowHandler.Workflow.HasReferenceValues, _workflowHandler.WorkflowInfo.ReferenceType, new(Camera.MaxSignal), Camera.IsXrayCamera(), max: _workflowHandler.Workflow.MaxSignalForReferences);
        return new MeasurementImageWriter(_lineWidth, RgbBands, _maxValueForVisualization, null, boundingBox);
    }

    protected virtual string CurrentFolder => RootFolder;

    public virtual bool SaveObject => false;

    public virtual void OnObject(Sample sample, RtFrameStackList frameStackList)
    {
    }

    public void CleanUp()
    {
        Stop();
    }

    /// <summary>
    /// Returns null for an empty list or on any exception, which is logged rather than rethrown.
    /// The metadata file is saved before the raw data, so a failure while writing frames can leave
    /// metadata without matching raw output.
    /// </summary>
    protected virtual Measurement? WriteFramesAndHeaderAndXmlToDisk(string folder, List<RawFrame> frames, MeasurementImageWriter? imageWriter = null)
    {
        try
        {
            if (frames.Count == 0)
            {
                return null;
            }

            Directory.CreateDirectory(folder);

            // Without a workflow, a default-constructed one is used so the metadata can still be
            // written.
            var measurement = new Measurement(_workflowHandler.Workflow ?? new(), folder);
            measurement.MetaDataProperties.Add(measurement, Camera, _motors, _fieldOfView, frames.Count, new(0), _version);
            measurement.Save();

            RawFileWriter.WriteFramesAndHeader(folder, "measurement", frames, BandNames, RgbBands, RawFileWriter.CreateDefaultDescription(Camera, ProjectId));
            imageWriter?.NormalizeAndWriteToDisk(measurement);
            return measurement;
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        return null;
    }

    /// <summary>
    /// Only an exception whose exact type is CodedException is reduced to its innermost exception;
    /// subclasses are logged as they are. A failure while logging is caught and logged together
    /// with the original error.
    /// </summary>
    protected static void OnError(Exception exception)
    {
        try
        {
            Logger.Error(exception.GetType() == typeof(CodedException) ? RuntimeEvent.GetInnermostException(exception) : exception);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Exception while reporting error, original error: {}", exception);
        }
    }
}
