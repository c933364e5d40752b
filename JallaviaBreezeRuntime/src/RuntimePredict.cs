/*
 * Runs real-time prediction on camera frames. The runtime's camera reader pushes captured frames
 * into a bounded overflow queue. A background task takes them off, groups them into batches of the
 * prediction mode handler's chunk size and hands each batch to that handler. Init must run before
 * Start, because it creates the queue, the stop signal and the analyze thread, and Stop tears
 * these down again. Evaluations come back through OnObjectFound, which may save measurements and
 * raises one event per root-level PredictionObject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.HardwareSDK.Device.Devices.Cameras;
using Jallavia.HardwareSDK.Device.Diagnostic;
using Jallavia.HardwareSDK.Device.Util;
using Camera = Jallavia.HardwareSDK.Device.Devices.Cameras.Camera;

namespace Jallavia.Breeze.Runtime
{
    public class RuntimePredict: IDisposable
    {
        private readonly Runtime _runtime;
        private readonly PredictionModeHandler _predictionModeHandler;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Batch size taken from the prediction mode handler; frames collect in rawFramesList until
        /// their count reaches this value.
        /// </summary>
        private readonly int _chunks;
        /// <summary>
        /// Created in Init and set by the worker's finally block; Stop can wait on it for up to ten
        /// seconds.
        /// </summary>
        private ManualResetEvent _predictStopped;
        private MeasurementWriter _measurementWriter;
        private readonly int _segmentationLevel;
        /// <summary>
        /// Set by Stop; the worker loop checks it once per frame it takes from the queue.
        /// </summary>
        private bool _stopPredict;
        private RtOverflowQueue<RawFrame> _predictionQueue;
        private readonly BreezeApi _breezeApi;
        private Runtime.ObjectFoundEventHandler _objectFoundEventHandler;
        public readonly CameraReader _cameraReader;
        /// <summary>
        /// Holds the current partial batch; it is filled and cleared by
        /// ReadFramesFromBufferAndPredict and PredictRawFrameList.
        /// </summary>
        private readonly List<RawFrame> rawFramesList = new ();
        private readonly Stopwatch stopwatch = new();

        public RuntimePredict( Runtime runtime, int segmentationLevel,
                               Api.Entry.Workflows.RtWorkflow workflow, 
                               Api.Entry.Workflows.WorkflowInfo workflowInfo)
        {
            _runtime = runtime;
            _segmentationLevel = segmentationLevel;
            _cameraReader = _runtime.CameraReader;
            // OnObjectFound is passed here, so evaluations produced by the BreezeApi are routed
            // back into this instance.
            _breezeApi = new BreezeApi(runtime.License, workflow, workflowInfo, 
                runtime.OnError,
                runtime.ReferenceHandler,
                OnObjectFound);
            _predictionModeHandler = PredictionModeHandlerFactory.Create(workflow, _breezeApi);
            _chunks = _predictionModeHandler.Chunks;
        }

        public void Init(Camera camera, bool createObjectShape, Runtime.FramePredictedEventHandler framePredictedEventHandler, 
            Runtime.ObjectFoundEventHandler objectFoundEventHandler, int runtimeQueueSize
            )
        {
            var referenceHandler = _runtime.ReferenceHandler;
            var workflowHandler = _runtime.WorkflowHandler;
            // Refused before anything is reconfigured, so a running prediction keeps its settings.
            referenceHandler.ThrowIfNotIdle();
            if(!_breezeApi.ReferenceType.Equals(Api.RealTime.RtFramePredictor.ReferenceTypeEnum.NoRef))
                referenceHandler.References.ValidateReferences(camera.CameraId);
            workflowHandler.ChangeObjectMode(ObjectMode.UseObjectMask, createObjectShape);
            
            // objectFoundEventHandler is passed by ref, so the factory may replace it, and the
            // value after this call is the one stored.
            PredictionModeHandlerFactory.Initialize(_predictionModeHandler, 
                _runtime,
                _breezeApi,
                workflowHandler.Workflow, 
                camera,
                framePredictedEventHandler, 
                ref objectFoundEventHandler,
                createObjectShape);

            _objectFoundEventHandler = objectFoundEventHandler;

            _stopPredict = false;
            _predictStopped = new ManualResetEvent(false);
            _measurementWriter = _runtime.MeasurementWriter;
            
            // The queue size is computed from the camera type and whether a measurement writer is
            // set, and the reader's reuse queue is created with that same size.
            var size = GetQueueSize(camera, runtimeQueueSize, _measurementWriter != null);
            var concurrentQueue = _cameraReader.InitiateReuseQueue(camera, size);
            Logger.Info($"Prediction queue size: {size}");
            _predictionQueue = new RtOverflowQueue<RawFrame>(concurrentQueue, size);
            _breezeApi.CreateAnalyzeThread();
        }

        /// <summary>
        /// A line camera gets at least twice its image height. For example, runtimeQueueSize 500
        /// with ImageHeight 2048 gives 4096. Other cameras get a fixed 1000 when writing to disk,
        /// and runtimeQueueSize otherwise.
        /// </summary>
        private static int GetQueueSize(Camera camera, int runtimeQueueSize, bool writeToDisk)
        {
            if (camera.Type == CameraCaptureType.Line)
            {
                return Math.Max(runtimeQueueSize, camera.ImageHeight * 2);
            }

            return writeToDisk ? 1000 : runtimeQueueSize;
        }

        public void Start(Camera camera,  int frameCount, Action predictionStartsEventHandler = null, 
            Action captureFinished = null)
        {
            Logger.Info("Start Predict");
            _runtime.ReferenceHandler.State = ReferenceHandler.RuntimeState.Predicting;
            predictionStartsEventHandler?.Invoke();
            ExceptionHandlingTask.Run( _runtime.OnError, ReadFramesFromBufferAndPredict );
            var throttledOverflowLogger = new TimeInterval(Time.FiveSeconds);
            // Any InvalidOperationException raised inside the capture callback is caught and
            // ignored, so queuing failures of that kind do not stop capture.
            _cameraReader.CaptureFrames(camera, frameCount, true, frame =>
            {
                try
                {
                    // Add returning false counts as an overflow. Its second argument is true only
                    // when no measurement writer is set.
                    bool overflow = !_predictionQueue.Add(frame, _measurementWriter == null);

                    _runtime.CapturePixelLine?.Add(frame.PixelLine, false);
                    
                    if (overflow)
                    {
                        // An overflow reaches OnError only when the five-second interval has
                        // rolled over; overflows in between are only logged as warnings.
                        if( throttledOverflowLogger.IsNextInterval() ) {
                            _runtime.OnError( new CodedException(CodedMessage.FrameQueueOverflow, LogType.Important) );
                        } else {
                            Logger.Warn( CodedMessage.FrameQueueOverflow );
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // do nothing
                }
            }, captureFinished, _runtime.OnError);
        }

		/// <summary>
		/// Runs on the task started in Start. A null frame throws, and that error goes to OnError
		/// and stops prediction. An InvalidOperationException ends the loop silently. In every case
		/// the finally block returns the reference handler to Idle and signals _predictStopped.
		/// </summary>
		private void ReadFramesFromBufferAndPredict()
		{
			var fpsLogger = DiagnosticManager.GetInstance().FpsLogger;
			try
            {
                while (!_stopPredict)
                {
                    var frame = _predictionQueue.TakeAndWait() ?? throw new Exception("Empty frame for prediction");
                    rawFramesList.Add(frame);
                    // With _chunks of 4, the fourth frame triggers prediction of all four frames,
                    // and the list is cleared for the next batch.
                    if (rawFramesList.Count == _chunks)
                    {
                        PredictRawFrameList(fpsLogger);
                    }
                }
                // Predicts the leftover partial batch after the loop ends because _stopPredict was
                // set; PredictRawFrameList returns early if the batch is empty.
                PredictRawFrameList(fpsLogger);
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception e)
            {
                _runtime.OnError(e);
                _runtime.StopPredict(false);
            }
            finally
            {
				_runtime.ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle;
                _predictStopped.Set();
			}
		}

        /// <summary>
        /// Time per frame is the handler's elapsed ticks divided by the number of returned stacks,
        /// so 8000 ticks over 4 stacks gives 2000 each. Stack i is written and logged against raw
        /// frame i's frame number.
        /// </summary>
        private void PredictRawFrameList(FpsLogger fpsLogger)
        {
            if (rawFramesList.Count == 0)
                return;

            stopwatch.Restart();
            var frameStacks = _predictionModeHandler.HandleFrame(rawFramesList);
            if (frameStacks != null)
            {
                var timePerFrame = stopwatch.Elapsed.Ticks / frameStacks.Count;

                for (var i = 0; i < frameStacks.Count; i++)
                {
                    var frame = rawFramesList[i];
                    _measurementWriter?.Apply(frameStacks[i]);
                    fpsLogger.OnFrame(frame.PixelLine.FrameNumber, _predictionQueue.Count, timePerFrame);
                }
            }

            // The list is cleared even when the handler returned null, so those frames are never
            // sent again.
            rawFramesList.Clear();
        }

		/// <summary>
		/// The measurement is saved first, and objects are built only when a handler is registered
		/// and samples were found. Samples down to _segmentationLevel become PredictionObjects.
		/// Children are nested under their parent's object unless FlattenEvents is set, which
		/// requires the parent's object to exist before its child is visited.
		/// </summary>
		private void OnObjectFound( Api.RealTime.Evaluate.WorkflowEvaluation evaluation)
        {
            if (_measurementWriter?.ShouldSave(evaluation) ?? false)
            {
                _measurementWriter.SaveMeasurement(evaluation, evaluation.FrameAndRefs.Camera, evaluation.FrameAndRefs.Motors);
            }
                
            if (_objectFoundEventHandler != null  && evaluation.FoundSamples)
            {
                var settings =_breezeApi.PredObjectEventSettings;
                var objectsOnRoot =  new List<Api.Entry.Samples.PredictionObject>();
                    
                evaluation.RootSample.ForEachSample(_segmentationLevel, settings.IncludeChildObject, (sample, child ) =>
                {
                    var frames = evaluation.FrameAndRefs.Frames;
                    sample.PredictionObjectOnSample = new Api.Entry.Samples.PredictionObject(sample,
                        ref frames,
                        _breezeApi.DescriptorNodes,
                        _predictionModeHandler.CreateObjectShape,
                        child);
                        
                    if (child && !settings.FlattenEvents)
                    {
                        sample.Parent.PredictionObjectOnSample.Children.Add(sample.PredictionObjectOnSample);
                    }
                    else
                    {
                        objectsOnRoot.Add(sample.PredictionObjectOnSample);
                    }
                });

                // Each root-level object raises its own event, and CapturePixelLine.OnObject is
                // called once per object with the same root sample.
                foreach( var o in objectsOnRoot ) {
                    _objectFoundEventHandler.Invoke(o);
                    _runtime.CapturePixelLine?.OnObject(evaluation.RootSample, evaluation.FrameAndRefs.Frames);
                }
            }
        }

        /// <summary>
        /// Capture is stopped first, then the worker flag and handler, and then the queue is
        /// completed and emptied. Waiting is optional and limited to ten seconds. _predictStopped
        /// is nulled afterwards so a later Stop does not wait again. The measurement writer is
        /// disposed and also cleared on the runtime.
        /// </summary>
        public void Stop(bool waitForPredictToStop)
        {
            _cameraReader.StopReadFrames();
            _stopPredict = true;
            _predictionModeHandler.Stop();

            if (_predictionQueue != null)
            {
                _predictionQueue.CompleteAdding();
                _predictionQueue.Clear();
            }

            if (_predictStopped != null && waitForPredictToStop)
            {
                _predictStopped.WaitOrThrow(TimeSpan.FromSeconds(10));
                _predictStopped = null;
            }

            _breezeApi.StopAndWaitUntilFinished(false);
            
            if (_measurementWriter != null)
            {
                _measurementWriter.Dispose();
                _runtime.MeasurementWriter = _measurementWriter = null;
            }
        }

        public void OnCloseShutter()
        {
            _predictionModeHandler.OnCloseShutter();
        }

        public void OnOpenShutter()
        {
            // Frames queued before the shutter opened are discarded before the handler resumes.
            _predictionQueue.Clear();
            _predictionModeHandler.OnOpenShutter();
        }

        public Api.RealTime.RtFramePredictor Predictor => _breezeApi.Predictor;
        public PredictionModeHandler Handler => _predictionModeHandler;

        /// <summary>
        /// Queues a null frame, which makes the worker throw and go through its error path.
        /// </summary>
        public void TriggerPredictionErrorForTest()
        {
            _predictionQueue.Add(null, true);
        }

        /// <summary>
        /// Reflects only the stop request, not whether the worker has already finished.
        /// </summary>
        public bool Stopped => _stopPredict;

        public void Dispose()
        {
        }
    }
}
