/*
 * Runs live prediction for one camera. A capture callback pushes raw frames into a bounded
 * overflow queue, and a background task drains that queue in batches of the prediction mode
 * handler's chunk size, sending each batch for prediction. Found objects come back through
 * OnObjectFound, which can save measurements and raises one event per root object. Calls run in
 * order: constructor, then Init (which builds the queue that Start and the callbacks use), then
 * Start, then Stop and WaitFinished, then Dispose. The capture side and the predict side share
 * only the queue and the continue flag; the pending batch list is touched only by the predict
 * task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Util.Prediction;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Workflows
{
    /// <summary>
    /// A session built with its own server gets a private CameraReader and disposes that server
    /// itself. Otherwise it borrows the runtime's reader and server and leaves disposing them to
    /// the runtime.
    /// </summary>
    public class PredictSession : IDisposable
    {
        /// <summary>
        /// Both tasks are set by Start and waited for and cleared by WaitFinished.
        /// </summary>
        private Task _captureTask;
        private Task _predictTask;
        /// <summary>
        /// Keeps the predict loop alive while the queue is briefly empty. The loop exits only after
        /// WaitFinished clears this flag and the queue also reports completion.
        /// </summary>
        private bool _continuePredictTask;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private bool _isDisposed;

        public readonly ICamera Camera;
        public readonly CameraReader CameraReader;
        private MeasurementWriter _measurementWriter;
        private readonly FpsLogger _fpsLogger;
        private readonly Runtime _runtime;
        private readonly PredictionModeHandler _predictionModeHandler;
        private readonly int _chunks;
        private readonly int _segmentationLevel;
        private readonly string _cameraName;
        private readonly WorkflowInfo _workflowInfo;
        private readonly BreezeApi _breezeApi;
        /// <summary>
        /// Created in Init with the capacity chosen by GetQueueSize, and wraps the reuse queue
        /// returned by the CameraReader.
        /// </summary>
        private RtOverflowQueue<RawFrame> _predictionQueue;
        private readonly List<RawFrame> _rawFramesList = new List<RawFrame>();
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private Runtime.ObjectFoundEventHandler _objectFoundEventHandler;
        /// <summary>
        /// The total number of overflows in this session; it is reported once at the end by
        /// WaitFinished.
        /// </summary>
        private uint _numberQueueOverflow;
        /// <summary>
        /// A snapshot of the total taken at the last warning, so the difference gives the overflows
        /// since that warning.
        /// </summary>
        private uint _eventSinceLastLogged;
        /// <summary>
        /// Signalled in the predict loop's outermost finally block. WaitFinished blocks on it so it
        /// does not tear down before the last partial batch is predicted.
        /// </summary>
        private ManualResetEvent _predictStopped;

        // If external server, handle dispose; otherwise nothing happens
        public bool ExternalServer { get; }
        public DataStreamTcpServer Server { get; }

        public MeasurementWriter MeasurementWriter => _measurementWriter;

        /// <summary>
        /// A camera passed in overrides the workflow's camera. The FPS logger is attached only when
        /// the runtime's server is used. A MeasurementWriter exists only when the load command
        /// names a group folder, and its callback broadcasts each measurement tagged with the
        /// workflow's camera id.
        /// </summary>
        public PredictSession(Runtime runtime, int segmentationLevel, RtWorkflow workflow, WorkflowInfo workflowInfo, int index = 0, DataStreamTcpServer server = null, ICamera camera = null, string cameraName = "")
        {
            _runtime = runtime;
            _segmentationLevel = segmentationLevel;
            _cameraName = cameraName;
            _workflowInfo = workflowInfo;
            Camera = camera ?? workflowInfo.Camera;
            ExternalServer = server != null;
            Server = server ?? _runtime.CameraLoader.Server;
            CameraReader = server != null ? new CameraReader() : _runtime.CameraReader;
            _breezeApi = new BreezeApi(
                runtime.License,
                workflow,
                workflowInfo,
                runtime.OnError,
                runtime.ReferenceHandler,
                index, OnObjectFound);
            _predictionModeHandler = PredictionModeHandlerFactory.Create(workflow, _breezeApi.Predictor);
            _chunks = _predictionModeHandler.Chunks;

            if (!ExternalServer)
            {
                _fpsLogger = DiagnosticManager.GetInstance().FpsLogger;
            }

            LoadWorkflowCommand command = workflowInfo.Command;
            if (command != null && !string.IsNullOrEmpty(command.GroupFolder))
            {
                ICamera measurementCamera = workflowInfo.Camera;
                _measurementWriter = new MeasurementWriter(command, ref measurementCamera, _runtime.Workflow, workflowInfo, _runtime.TempPath, cameraName, m =>
                {
                    _runtime.BroadcastMeasurementObject(new MeasurementEvent(m, workflowInfo.CameraId));
                });
            }
        }

        /// <summary>
        /// The steps run in a fixed order. References are validated first, with type 0 when the
        /// camera has no reference. Then the object mode is reset, the prediction mode handler is
        /// initialized, and the reference handler must go idle before the queue is built.
        /// </summary>
        public void Init(bool createObjectShape, Runtime.FramePredictedEventHandler predictEventHandler, Runtime.ObjectFoundEventHandler objectEventHandler, int runtimeQueueSize)
        {
            var referenceHandler = _runtime.ReferenceHandler;
            var workflowHandler = _runtime.WorkflowHandler;
            referenceHandler.References.ValidateReferences(Camera.CameraId, Camera.HasReference ? _breezeApi.ReferenceType : 0);
            _workflowInfo.AnalyseTree.Root.ChangeObjectMode(ObjectMode.Normal, createObjectShape);
            PredictionModeHandlerFactory.Initialize(_predictionModeHandler, _runtime, _breezeApi, workflowHandler.Workflow, Camera, predictEventHandler, ref objectEventHandler, createObjectShape);
            referenceHandler.WaitIdleOrThrow();
            // Stored only after Initialize, because that call receives the handler by ref and may
            // replace it.
            _objectFoundEventHandler = objectEventHandler;
            _predictStopped = new ManualResetEvent(false);
            int queueSize = GetQueueSize(Camera, runtimeQueueSize, _measurementWriter != null);
            var rtConcurrentQueue = CameraReader.InitiateReuseQueue(Camera, queueSize);
            Logger.Info($"Prediction queue size: {queueSize} {_cameraName}");
            _predictionQueue = new RtOverflowQueue<RawFrame>(rtConcurrentQueue, queueSize);
            _measurementWriter?.Init(_breezeApi.Predictor);
            Server.BroadcastEvent(DataStreamTcpServer.ServerEvent.StreamStarted);
        }

        /// <summary>
        /// A spatial scan camera gets at least twice its image height, so with height 512 and a
        /// runtime size of 300 it gets max(300, 1024) = 1024. Writing measurements fixes the size
        /// at 1000, whatever was requested.
        /// </summary>
        private static int GetQueueSize(ICamera camera, int runtimeQueueSize, bool writeToDisk)
        {
            // A scan capture at least one frame per line height to detect object on
            if (camera.Type.Equals(CameraCaptureType.SpatialScan))
            {
                return Math.Max(runtimeQueueSize, camera.ImageHeight * 2);
            }

            // High risk of losing frame when writing to measurements 
            // Can increase if large files are written (up to 256 GB)
            if (writeToDisk)
            {
                return 1000;
            }

            // Otherwise keep the provided runtime queue size
            return runtimeQueueSize;
        }

        // Start camera capture and predict task
        public void Start(int frameCount, Action captureFinished = null, bool ignoreFrames = false, bool omitCompleteAdding = false)
        {
            Logger.Info("Start Predict " + _cameraName);
            _continuePredictTask = true;
            // Read frames from buffer until camera stopped capture (and buffer is empty)
            _predictTask = ExceptionHandlingTask.Run(_runtime.OnError, ReadFramesFromBufferAndPredict);
            // Limits overflow warnings to at most one per five-second interval, while every
            // overflow is still counted.
            TimeInterval t = new TimeInterval(Time.FiveSeconds, true);
            _captureTask = CameraReader.CaptureFrames(Camera, frameCount, true, frame =>
            {
            
                // We would hate to loose frames, but we only get one chance to collect frames 
                // from this camera since we cannot wait for the asynchronous prediction (no queue buffer space in GPU)
                try
                {
                    // Add reports false when the frame could not be queued. The second argument
                    // depends on whether measurements are being written.
                    bool overflow = !_predictionQueue.Add(frame, MeasurementWriter == null);

                    _runtime.CapturePixelLine?.Add(frame.PixelLine, false);
                    if (overflow)
                    {
                        if (t.IsNextInterval())
                        {
                            _runtime.OnError(new CodedException(CodedMessage.FrameQueueOverflow, LogType.Warn));// eventsince is already counted
                            // The difference is taken before the increment below. For example,
                            // with a snapshot of 4 and a total of 10, the warning says 6, the
                            // snapshot becomes 10, and the total then becomes 11.
                            Logger.Warn($"FrameQueueOverflow (3003) - {_numberQueueOverflow - _eventSinceLastLogged} since last event - Camera Id={Camera.CameraId}");
                            _eventSinceLastLogged = _numberQueueOverflow;
                        }
                        _numberQueueOverflow++;
                    }
                }
                catch (InvalidOperationException)
                {
                    // prediction session over
                }
            }, () =>
            {
                // Completing the queue lets the predict loop finish once it has drained. With
                // omitCompleteAdding set, the queue stays open, and the loop keeps waiting until
                // something else completes it.
                if (!omitCompleteAdding)
                {
                    _predictionQueue.CompleteAdding();
                }
                captureFinished?.Invoke();
            }, _runtime.OnError, ignoreFrames ? ReferenceHandler.ReferenceAction.ForceReference : null);
        }

    /// <summary>
    /// Runs on the predict task. Queue-closed and cancellation exceptions end the loop quietly, and
    /// any other exception is reported and stops the whole prediction.
    /// </summary>
    private void ReadFramesFromBufferAndPredict()
        {
            try
            {
                // Predict until capture is stopped and buffer empty (or if shutter closed - for testing)
                while (_continuePredictTask || !_predictionQueue.IsCompleted)
                {
                    var rawFrame = _predictionQueue.TakeAndWait();
                    // A null frame is added only by TriggerPredictionErrorForTest. Throwing here
                    // sends the loop down the general error path.
                    if (rawFrame == null) // Trigger error by adding null in queue
                    {
                        throw new Exception("Empty frame for prediction");
                    }

                    _rawFramesList.Add(rawFrame);
                    
                    // A batch is predicted when it reaches the handler's chunk size. With a chunk
                    // size of 4, every fourth frame triggers prediction; with 1, every frame does.
                    if (_rawFramesList.Count == _chunks)
                    {
                        PredictRawFrameList();
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // prediction session over
            }
            catch (OperationCanceledException)
            {
                // On cancellation, the frames still queued are discarded instead of predicted.
                _predictionQueue.Clear();
            }
            catch (Exception e)
            {
                _runtime.OnError(e);
                // Stop decoding and capture
                _predictionQueue.CompleteAdding();
                // StopPredict is dispatched with Task.Run, so this thread carries on to the
                // finally block without waiting for it.
                Task.Run(() => _runtime.StopPredict(null, false));
            }
            finally
            {
                // Predicts any partial batch, for example 3 frames when the chunk size is 4. Its
                // errors are swallowed so the stop signal and EndOfStream are always sent.
                try
                {
                    // Predict remaining frames
                    PredictRawFrameList();
                }
                catch
                {
                    // ignore
                }
                finally
                {
                    _predictStopped.Set();
                    Server.BroadcastEvent(DataStreamTcpServer.ServerEvent.EndOfStream);
                }
            }
        }

        /// <summary>
        /// The handler's elapsed time is split evenly across the stacks it returns. For example, 40
        /// ms for 4 stacks logs 10 ms per frame. Stack n is paired with raw frame n, and the batch
        /// is cleared even when nothing is returned.
        /// </summary>
        private void PredictRawFrameList()
        {
            if (_rawFramesList.Count == 0)
            {
                return;
            }

            _stopwatch.Restart();
            var rtFrameStackList = _predictionModeHandler.HandleFrame(_rawFramesList);
            if (rtFrameStackList != null && rtFrameStackList.Count > 0)
            {
                var elapsedTicks = _stopwatch.Elapsed.Ticks / rtFrameStackList.Count;
                for (int n = 0; n < rtFrameStackList.Count; n++)
                {
                    var rawFrame = _rawFramesList[n];
                    MeasurementWriter?.Apply(rtFrameStackList[n]);
                    _fpsLogger?.OnFrame(rawFrame.PixelLine.FrameNumber, _predictionQueue.Count, elapsedTicks);
                }
            }
            _rawFramesList.Clear();
        }

        /// <summary>
        /// Passed to BreezeApi in the constructor as its object callback. It saves the evaluation
        /// when the writer accepts it, then builds PredictionObjects down to the segmentation
        /// level.
        /// </summary>
        private void OnObjectFound(WorkflowEvaluation evaluation)
        {
            if (MeasurementWriter?.ShouldSave(evaluation) ?? false)
            {
                MeasurementWriter.SaveMeasurement(evaluation, evaluation.FrameAndRefs.Camera, evaluation.FrameAndRefs.Motors);
            }

            if (_objectFoundEventHandler != null && evaluation.FoundSamples)
            {
                PredictionObject.PredictionObjectEventSettings settings = _breezeApi.PredObjectEventSettings;
                var objectsOnRoot = new List<PredictionObject>();
                evaluation.RootSample.ForEachSample(_segmentationLevel, settings.IncludeChildObject, (sample, child) =>
                {
                    var frames = evaluation.FrameAndRefs.Frames;
                    sample.PredictionObjectOnSample = new PredictionObject(Camera.CameraId, sample,
                        ref frames, _breezeApi.DescriptorNodes, _predictionModeHandler.CreateObjectShape, child);
                    // Child objects are nested under their parent's object unless FlattenEvents is
                    // set, in which case every object is raised at root level. Nesting requires
                    // the parent's object to be set already when its child is visited.
                    if (child && !settings.FlattenEvents)
                    {
                        sample.Parent.PredictionObjectOnSample.Children.Add(sample.PredictionObjectOnSample);
                    }
                    else
                    {
                        objectsOnRoot.Add(sample.PredictionObjectOnSample);
                    }
                });
                foreach (var predictionObject in objectsOnRoot)
                {
                    _objectFoundEventHandler(predictionObject);
                    _runtime.CapturePixelLine?.OnObject(evaluation.RootSample, evaluation.FrameAndRefs.Frames);
                }
            }
        }

        /// <summary>
        /// Only flags the camera. Capture ends on its own thread, and WaitFinished is what waits
        /// for it.
        /// </summary>
        public void Stop()
        {
            Camera.ShouldStopCapture = true;
        }

        /// <summary>
        /// The order matters here. Capture is awaited first, and its completion callback completes
        /// the queue. Then the flag is cleared so the loop can exit, and the predict task gets up
        /// to 120 s. Only after that are the handler, API and writer shut down.
        /// </summary>
        public void WaitFinished(IBreezeProgress pManager, bool waitForPredictToStop)
        {
            CameraReader.StopReadFrames();
            // Recorded before the task is cleared, so the stop signal is awaited only if a predict
            // task was actually started.
            bool waited = _predictTask != null;
            _captureTask?.Wait();
            _captureTask = null;
            _continuePredictTask = false;
            _predictTask?.Wait(TimeSpan.FromSeconds(120));
            _predictTask = null;
            if (waited && _predictStopped != null && waitForPredictToStop)
            {
                _predictStopped.WaitOrThrow(TimeSpan.FromSeconds(120));
            }
            _predictStopped = null;
            _predictionModeHandler.Stop();
            _breezeApi.StopAndWaitUntilFinished(false, pManager?.Token);
            if (_measurementWriter != null)
            {
                _measurementWriter.CleanUp();
                _measurementWriter = null;
            }

            Logger.Info("Stop Predict " + _cameraName);
            if (_numberQueueOverflow > 0) // Only report when there is an issue (important for the logs)
            {
                Logger.Warn($"Total number of frame queue overflow during predict session: {_numberQueueOverflow}");
            }
        }

        public void OnCloseShutter()
        {
            _predictionModeHandler.OnCloseShutter();
        }

        /// <summary>
        /// Frames queued before the shutter reopens are dropped before the handler resumes.
        /// </summary>
        public void OnOpenShutter()
        {
            _predictionQueue.Clear();
            _predictionModeHandler.OnOpenShutter();
        }

        public RtFramePredictor Predictor => _breezeApi.Predictor;

        public PredictionModeHandler Handler => _predictionModeHandler;

        /// <summary>
        /// Adds a null frame, which the predict loop turns into an exception and then follows its
        /// error path.
        /// </summary>
        public void TriggerPredictionErrorForTest()
        {
            // Intention is to trigger an invalid operation exception in the prediction thread (closing the prediction queue causes a crash)
            _predictionQueue.Add(null, true);
        }
        
        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // A server that was not passed in belongs to the runtime's CameraLoader, so it
                    // is left for the runtime to dispose.
                    if (ExternalServer)
                    {
                        Server?.Dispose();
                    }
                    _breezeApi?.Dispose();
                }

                _isDisposed = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
