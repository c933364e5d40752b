/*
 * Turns camera lines into per-pixel class lines. Incoming frames are predicted and grouped into
 * overlapping buffers of twice the configured size, and a background task runs the workflow's
 * object analysis on each buffer. Each buffer line is first painted from the background analysis,
 * then overwritten by the pixels of every sample found at the segmentation level. Byte maps built
 * by CreateStreamFormat translate factor class indices into positions of a single category stream
 * line. Only the middle of each buffer is sent, so consecutive buffers give a gap-free line
 * sequence. Sent lines pass through max-binning and are delivered at once or paced by a
 * rate-keeping task, and while the shutter is closed every frame is answered with a fixed line
 * instead.
 */
using System.Collections.Concurrent;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using static Jallavia.Breeze.Api.Entry.RtPredictionMode;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Breeze.Runtime.Util.Prediction.Format;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.PredictionModes
{
    public class ObjectToPixelsPipelinePredictionModeHandler : PredictionModeHandler
    {
        /// <summary>
        /// Holds up to two buffer sizes of predicted frame stacks with one reusable class line per
        /// position, so Lines[i] always belongs to FrameStacks[i]; instances cycle between
        /// HandleFrame and the analysis task through the overflow queue.
        /// </summary>
        public class RollingLineBuffer
        {
            public RtFrameStackList FrameStacks;

            private readonly int _lineWidth;

            public readonly ObjectToPixelPredictionLine[] Lines;
            public RtFramesAndRefs RtFramesAndRefs { get; }

            public RollingLineBuffer(int bufferSize, int lineWidth)
            {
                _lineWidth = lineWidth;
                Lines = new ObjectToPixelPredictionLine[bufferSize];

                for (var i = 0; i < Lines.Length; i++)
                {
                    Lines[i] = new ObjectToPixelPredictionLine(new byte[lineWidth]);
                }

                FrameStacks = new RtFrameStackList(bufferSize);
                // RtFramesAndRefs is built once around the same FrameStacks list, so the
                // evaluation sees whatever the list holds when it runs, and Clear keeps this
                // wrapper valid.
                RtFramesAndRefs =
                    new RtFramesAndRefs(FrameStacks, null, null, null, null, null, null);
            }

            public void Add(RtFrameStack frameStack)
            {
                FrameStacks.Add(frameStack);
            }

            /// <summary>
            /// Frame number of the first stack, used for the whole buffer's evaluation; the buffer
            /// must hold at least one stack.
            /// </summary>
            public long FrameNumber()
            {
                return FrameStacks[0].FrameNumber;
            }

            /// <summary>
            /// Writes line i only in columns xs to xe-1: the class read from the first row of the
            /// background model frame is cast to byte and translated through backgroundMap into a
            /// stream class position; other columns are not written here.
            /// </summary>
            public void PaintBackgroundPredictionLine(
                RtModelFrame bgFrame,
                int i,
                byte[] backgroundMap,
                int xs,
                int xe)
            {
                var line = Lines[i];
                for (var x = xs; x < xe; x++)
                {
                    line[x] = backgroundMap[(byte)bgFrame[0, x]];
                }
            }

            /// <summary>
            /// Paints the sample's pixels with its class, the descriptor node's value mapped to its
            /// stream value.
            /// </summary>
            public void PaintPredictionObject(Sample sample, DescriptorTreeNode descriptorNode, byte[] sampleMap)
            {
                // The descriptor value is cast to int to index sampleMap; pixel coordinates are
                // relative to the buffer, y selecting the line, so a sample spanning several lines
                // paints each of them.
                var value = sampleMap[(int)sample.DescriptorHolder[descriptorNode.Id]];
                sample.SpatialObject.ForEveryPixel((x, y) => Lines[y][x] = value);
            }


            /// <summary>
            /// In this handler only Stop calls this, for the buffer still being filled.
            /// </summary>
            public void UnlockAndReleaseIfNoUsage()
            {
                for (var i = 0; i < FrameStacks.Count; i++)
                {
                    FrameStacks[i].UnlockAndReleaseIfNoUsage();
                }
            }

            /// <summary>
            /// Only empties the stack list; Lines keep their arrays for the next use.
            /// </summary>
            public void Clear()
            {
                FrameStacks.Clear();
            }
        }

        /// <summary>
        /// Class line that also carries the pixel line and timestamp it belongs to, so the send
        /// path can pass both to the frame-predicted handler.
        /// </summary>
        public class ObjectToPixelPredictionLine : ClassificationPredictionLine
        {
            public ObjectToPixelPredictionLine(byte[] classArray) : base(classArray, false)
            {
            }

            public PixelLineWithTimestamp PixelLineWithTimestamp { get; set; }
        }

        /// <summary>
        /// A background task dequeues one line per tick and sends it, changing the tick rate
        /// according to how full the queue is.
        /// </summary>
        public class SendQueueLineTrigger
        {
            private bool _stop;
            public SendQueueLineTrigger(
                ObjectToPixelsPipelinePredictionModeHandler handler,
                float frameRate
            )
            {
                var rateKeeper = new RateKeeper(frameRate);
                var sendQueue = handler._sendLineQueue;
                // When the queue is empty TryDequeue yields null, which SendQueueFrame ignores, so
                // the loop keeps ticking at the adjusted rate until Stop sets the flag.
                ExceptionHandlingTask.Run(() =>
                {
                    // Reference size equals the number of lines the first buffer sends, buffer
                    // plus overlap, e.g. 15 for a buffer size of 10.
                    var lineMaxSize = handler._bufferSize + handler._bufferOverlapSize;
                    while (!_stop)
                    {
                        sendQueue.TryDequeue(out var line);
                        handler.SendQueueFrame(line);

                        rateKeeper.UpdateFrameRate(frameRate * Factor(sendQueue.Count, lineMaxSize));
                        rateKeeper.WaitIfNeeded();
                    }
                });
            }

            /// <summary>
            /// Rate multiplier centred on a half-full queue: up to maxSize the slope is 0.1, so
            /// with maxSize 15 a queue of 0 gives 0.95 and 15 gives 1.05. Above it the slope is the
            /// integer quotient queueSize / maxSize: 20 gives 1 + 12.5 / 15 ≈ 1.83, and 30 gives 1
            /// + 22.5 * 2 / 15 = 4.
            /// </summary>
            public static float Factor(int queueSize, int maxSize)
            {
                var scale = 0.1f;
                
                if (queueSize > maxSize)
                {
                    scale = queueSize / maxSize;
                }
                
                var factor = (queueSize - maxSize / 2f) * scale / maxSize;
                return 1 + factor;
            }

            public void Stop()
            {
                _stop = true;
            }
        }

        /// <summary>
        /// Capacity of the buffer overflow queue.
        /// </summary>
        private const int QueueMaxSize = 20;

        /// <summary>
        /// Static, so shared by all handler instances; Initialize resets it and OnCloseShutter
        /// reads it when filling the shutter-closed line.
        /// </summary>
        public static byte ShutterClosedClassId { get; set; } = DefaultShutterClosedClassId;

        public const byte DefaultShutterClosedClassId = 0;

        /// <summary>
        /// The first lock keeps shutter state changes out of a running HandleFrame; the second
        /// serializes SendLine, which both HandleFrame and the analysis task reach.
        /// </summary>
        private readonly Lock _handleFrameLock = new Lock();
        private readonly Lock _sendLineLock = new Lock();

        private readonly LineBinning _lineBinning;
        private readonly int _bufferSize;
        private readonly int _bufferDoubleSize;
        /// <summary>
        /// Half the buffer size; this many lines at each end of a full buffer are not sent, except
        /// the start of the first buffer.
        /// </summary>
        private readonly int _bufferOverlapSize;

        /// <summary>
        /// When true, the next analysed buffer sends from its first line; set in Initialize and
        /// when the shutter opens.
        /// </summary>
        private bool _sendFirstOverlap;
        private Analyse _backgroundAnalyse;



        private ObjectToPixelsPipelinePredictionModeHandler.RollingLineBuffer _buffer;

        private RtOverflowQueue<RollingLineBuffer> _bufferQueue;
        private readonly ConcurrentQueue<ObjectToPixelPredictionLine> _sendLineQueue = new();

        private bool _useRateKeeper;
        private int _lineWidth;

        private bool _shutterIsClosed;
        /// <summary>
        /// Maps a background factor class index to a stream class position; _sampleMap does the
        /// same for sample factor classes. Both are assigned only in CreateStreamFormat, and
        /// indices it does not map stay 0.
        /// </summary>
        private byte[] _backgroundMap;
        private byte[] _sampleMap;
        private readonly List<BasePredictionLine> _sendLines = new();
        /// <summary>
        /// Single line sent for every frame while the shutter is closed.
        /// </summary>
        private ObjectToPixelPredictionLine _shutterClosedData;

        private SendQueueLineTrigger _sendQueueLineTrigger;

        private int _segmentationLevel;
        private DescriptorTreeNode _descriptorNode;
        private SpatialRectangleObject _rootObject;
        private SamplePool _samplePool;
        private WorkflowEvaluation _workflowEvaluation;
        private ManualResetEvent _analyseStopped;
        private Runtime _runtime;

        /// <summary>
        /// Column range, end exclusive, painted from the background analysis; defaults to the full
        /// camera width.
        /// </summary>
        private int _xs;
        private int _xe;
        
        public Action<RtFrameStack> FrameStackCallbackForTest { get; set; }
        
        /// <summary>
        /// The buffer size must be positive and even because the overlap is half of it: 10 gives an
        /// overlap of 5 and buffers holding 20 stacks.
        /// </summary>
        public ObjectToPixelsPipelinePredictionModeHandler(RtWorkflow workflow)
        {
            var setup = (ObjectToPixelsPipelineSetup)workflow.PredictionMode.Setup;
            Chunks = setup.Chunks;
            var size = setup.BufferSize;
            if (size <= 0)
            {
                throw new ArgumentException("Buffer size cannot be empty");
            }
            if (size % 2 != 0)
            {
                throw new ArgumentException("Buffer size must be an even number");
            }

            _bufferSize = size;
            _bufferOverlapSize = size / 2;
            _bufferDoubleSize = _bufferSize * 2;
            _lineBinning = new LineBinning(setup.LineBinning);
        }

        /// <summary>
        /// Sets all per-run state and starts the analysis task; the rate-keeping trigger exists
        /// only when useRateKeeper is set.
        /// </summary>
        public void Initialize(Runtime runtime, BreezeApi breezeApi, RtWorkflow workflow,
            ICamera camera, Runtime.FramePredictedEventHandler framePredictedEventHandler,
            ref Runtime.ObjectFoundEventHandler objectFoundEventHandler, bool useRateKeeper
        )
        {
            _runtime = runtime;
            Initialize(runtime, breezeApi, framePredictedEventHandler, false);

            _xe = _lineWidth = camera.ImageWidth;
            var tree = breezeApi.WorkflowInfo.AnalyseTree;

            var node = tree.GetBaseNode(workflow.SegmentationLevel);
            _backgroundAnalyse = node.Analyse;
            var parent = SegmentationNode.ParentSegmentationNode(node);
            // With exactly one horizontal interval above the segmentation level, background
            // painting is limited to that interval's start and end columns.
            if (parent != null && parent.Function is HorizontalIntervalSegmentation horSegm 
                               && horSegm.Intervals.Length == 1)
            {
                _xs = horSegm.Intervals[0][0];
                _xe = horSegm.Intervals[0][1];
            }

            _sendFirstOverlap = true;
            _useRateKeeper = useRateKeeper;
            ShutterClosedClassId = DefaultShutterClosedClassId;

            // Every buffer made by the factory holds two buffer sizes of stacks and lines of the
            // camera width.
            _bufferQueue = new RtOverflowQueue<RollingLineBuffer>(
                QueueMaxSize,
                () => new (_bufferDoubleSize, _lineWidth));
            
            _bufferQueue.EnsureReuseIsFull();
            _buffer = _bufferQueue.DequeueReuse();
            
            _sendLineQueue.Clear();

            _shutterClosedData = new ObjectToPixelPredictionLine(new byte[_lineWidth]);

            if (useRateKeeper)
            {
                // Target rate is one line per binning group of camera frames, since binning emits
                // one line per group.
                _sendQueueLineTrigger = new SendQueueLineTrigger(this,
                    camera.FrameRate / _lineBinning.BinningSize);
            }

            var resolution = new Resolution(new FieldOfView(camera.FieldOfView), new LineWidth(_lineWidth));
            
            _segmentationLevel = workflow.SegmentationLevel;
            
            var descriptorNodes = workflow.GetDescriptorNodes();
            if (descriptorNodes.Count == 0)
            {
                throw new Exception($"No descriptor at segmentation level: {_segmentationLevel}");
            }

            _descriptorNode = descriptorNodes[0];
            // Region given to the evaluation: full width, buffer-size lines high, from the
            // buffer's first line.
            _rootObject = new SpatialRectangleObject(0, 0, _lineWidth, _bufferSize);
            _samplePool = SamplePool.Instance(camera.CameraId);
            _workflowEvaluation =
                new WorkflowEvaluation(tree.Root, resolution, runtime.WorkflowInfo);
            
            _analyseStopped = new ManualResetEvent(false);
            // Each iteration blocks for the next filled buffer; completing the queue in Stop ends
            // the loop, and the event lets Stop wait for that.
            ExceptionHandlingTask.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        AnalyseObjects();
                    }
                }
                catch (InvalidOperationException)
                {
                    // Normal when we are stopping
                }
                _analyseStopped.Set();
            });
        }

        public float RawValueThreshold { get; set; }

        /// <summary>
        /// Paints background per line, evaluates the workflow over all stacks, paints found samples
        /// over the background, sends the middle lines, releases frames the next buffer does not
        /// share and returns the buffer for reuse.
        /// </summary>
        private void AnalyseObjects()
        {
            var buffer = _bufferQueue.TakeAndWait();
            
            var size = buffer.FrameStacks.Count;
            for (var index = 0; index < buffer.FrameStacks.Count; index++)
            {
                var modelFrame = buffer.FrameStacks[index];
                if (_backgroundAnalyse != null)
                {
                    var bgFrame = modelFrame.ModelFrame(_backgroundAnalyse, false);
                    buffer.PaintBackgroundPredictionLine(bgFrame, index, _backgroundMap, _xs, _xe);
                }
                else
                {
                    // Without a background analysis every line starts as class 0.
                    buffer.Lines[index].Fill(0);
                }
            }

            _workflowEvaluation.Analyse(buffer.RtFramesAndRefs, buffer.FrameNumber(), _rootObject);

            var foundSamplesOnLevel = false;
            // Samples are painted after the background so they overwrite it; the root sample goes
            // back to the pool once painted.
            if (_workflowEvaluation.FoundSamples)
            {
                var root = _workflowEvaluation.RootSample;
                root.ForEachSample(_segmentationLevel, false, (sample, _) =>
                {
                    buffer.PaintPredictionObject(sample, _descriptorNode, _sampleMap);
                    foundSamplesOnLevel = true;
                });
                _samplePool.Release(root);
            }

            var lineFrom = _sendFirstOverlap ? 0 : _bufferOverlapSize;
            var calcStackSize = size - _bufferOverlapSize - lineFrom;
            var lineMax = lineFrom + calcStackSize;
            
            for (var i = lineFrom; i < lineMax; i++)
            {
                SendLine(buffer.FrameStacks[i].PixelLine, buffer.Lines[i]);
            }
            
            // Sent lines also go to the capture only when samples were found on this level and the
            // capture asks for objects.
            if (_runtime.CapturePixelLine != null & foundSamplesOnLevel && _runtime.CapturePixelLine.SaveObject)
            {
                for (var i = lineFrom; i < lineMax; i++)
                {
                    _runtime.CapturePixelLine.Add(buffer.FrameStacks[i].PixelLine, true);
                }
            }

            // Only the first buffer-size stacks are released; the rest were copied into the next
            // buffer and are still needed there.
            var sendSize = Math.Min(buffer.FrameStacks.Count, _bufferSize);
            for (var i = 0; i < sendSize; i++)
            {
                buffer.FrameStacks[i].ReleaseFrames();
            }

            buffer.Clear();
            _bufferQueue.AddReuse(buffer);
            _sendFirstOverlap = false;
        }

        /// <summary>
        /// Builds one category line for the stream, background classes first, then sample classes,
        /// and fills _backgroundMap and _sampleMap. Those maps are assigned only here, so this must
        /// run before the analysis task handles its first buffer.
        /// </summary>
        public override StreamFormat CreateStreamFormat(
            RtWorkflow workflow,
            Jallavia.Breeze.Api.Entry.Workflow workflowRemove,
            WorkflowInfo workflowInfo)
        {
            CategoryFactor backgroundFactor;
            var backgroundAnalyse = workflowInfo.AnalyseTree.GetBaseNode(workflow.SegmentationLevel).Analyse;
            if (backgroundAnalyse != null)
            {
                backgroundFactor = backgroundAnalyse.CategoryFactor;
            }
            else
            {
                // Without a background analysis a temporary factor with Background at index 0 and
                // Sample supplies the background classes.
                backgroundFactor = new CategoryFactor("Temp");
                backgroundFactor.GetClass(0).Name = "Background";
                backgroundFactor.GetClass(0).Color = "#000000";
                backgroundFactor.AddClass("Sample").Color = "#808080";
            }

            var backgroundClasses = backgroundFactor.Classes;
            // Second analysis of the workflow, or the first when there is only one.
            var samplingIndex = Math.Min(1, workflow.AnalyseList.List.Count - 1);
            var sampleAnalyse = workflow.AnalyseList.List[samplingIndex];
            var sampleFactor = sampleAnalyse.CategoryFactor;
            
            var sampleClasses = sampleFactor.Leafs();
            _backgroundMap = new byte[backgroundFactor.MaxSize()];
            _sampleMap = new byte[sampleFactor.MaxSize()];
            CatClass unknownSampleClass = null;

            var backgroundSampleClasses = new List<Class>();

            foreach (var backgroundClass in backgroundClasses)
            {
                if (!backgroundClass.IsIncluded())
                {
                    continue;
                }
                
                var name = backgroundClass.Name.ToLower();
                // Background-like names go to the front; when several match, each is inserted
                // before the earlier ones.
                if (name.Contains("background") || name.Equals("belt"))
                {
                    backgroundSampleClasses.Insert(0, new Class
                    {
                        Name = backgroundClass.Name,
                        Color = backgroundClass.HexColor,
                        Value = backgroundFactor.GetClassIndex(backgroundClass),
                    });
                }
                else if (backgroundClass.NoClass)
                {
                    // The no-class entry is held back and appended last as Unknown; if several are
                    // flagged, the last one wins.
                    unknownSampleClass = backgroundClass;
                }
                else
                {
                    backgroundSampleClasses.Add(new Class
                    {
                        Name = backgroundClass.Name,
                        Color = backgroundClass.HexColor,
                        Value = backgroundFactor.GetClassIndex(backgroundClass),
                    });
                }
            }
            
            if (unknownSampleClass != null)
            {
                backgroundSampleClasses.Add(new Class
                {
                    Name = "Unknown",
                    Color = unknownSampleClass.HexColor,
                    Value = backgroundFactor.GetClassIndex(unknownSampleClass),
                });
            }

            CatClass unknownClass = null;
            var listSpectralSampleClasses = new List<Class>();
            foreach (var sampleClass in sampleClasses)
            {
                if (!sampleClass.IsIncluded() && !sampleClass.IsAdded())
                {
                    continue;
                }
                
                if (sampleClass.NoClass)
                {
                    unknownClass = sampleClass;
                }
                else
                {
                    listSpectralSampleClasses.Add(new Class
                    {
                        Name = sampleClass.Name,
                        Color = sampleClass.HexColor,
                        Value = sampleFactor.GetClassIndex(sampleClass),
                    });
                }
            }
            
            // Sorted by factor index before the unknown class is appended, so Unknown Sample stays
            // last.
            listSpectralSampleClasses.Sort((class1, class2) => class1.Value - class2.Value);
            if (unknownClass != null)
            {
                listSpectralSampleClasses.Add(new Class
                {
                    Name = "Unknown Sample",
                    Color = unknownClass.HexColor,
                    Value = sampleFactor.GetClassIndex(unknownClass),
                });
            }
            
            var line = new Jallavia.Breeze.Runtime.Util.Prediction.Line.Line
            {
                Type = "Category",
                LineType = BasePredictionLine.PredictionLineType.ClassificationVector,
                Name = sampleFactor.Name,
                Index = 0,
                Analyse = sampleAnalyse.Uid,
                Method = sampleAnalyse.Method.ToString(),
                Id = sampleFactor.Uid,
                Classes = new List<Class>(),
            };
            
            // With background classes Background (index 0) and Sample (index 1), positions 0 and 1
            // result, so _backgroundMap[0] = 0 and _backgroundMap[1] = 1; each Value is rewritten
            // to its position.
            foreach (var backgroundSampleClass in backgroundSampleClasses)
            {
                _backgroundMap[backgroundSampleClass.Value] = (byte)line.Classes.Count;
                backgroundSampleClass.Value = line.Classes.Count;
                line.Classes.Add(backgroundSampleClass);
            }
            
            foreach (var sampleClass in listSpectralSampleClasses)
            {
                // A sample class whose name is already in the line reuses that position, e.g. a
                // sample class named Sample at factor index 3 gives _sampleMap[3] = 1 in the
                // example above; new names take the next position.
                var index = ClassIndexByName(line.Classes, sampleClass.Name);
                if (index < 0)
                {
                    _sampleMap[sampleClass.Value] = (byte)line.Classes.Count;
                    sampleClass.Value = line.Classes.Count;
                    line.Classes.Add(sampleClass);
                }
                else
                {
                    _sampleMap[sampleClass.Value] = (byte)index;
                }
            }
            
            return CreateStreamFormat(workflow, workflowInfo, [line]);
        }

        /// <summary>
        /// Exact, case-sensitive match; -1 when absent.
        /// </summary>
        private static int ClassIndexByName(List<Class> list, string name)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        public override RtFrameStackList HandleFrame(List<RawFrame> frames)
        {
            // Shares its lock with the shutter handlers, so a batch is handled wholly in one
            // shutter state.
            using var scope = _handleFrameLock.EnterScope();
            // No prediction here: each frame gets the shutter-closed line and is handed back with
            // Reuse, and null is returned instead of stacks.
            if (_shutterIsClosed)
            {
                foreach (var frame in frames)
                {
                    SendLine(frame.PixelLine, _shutterClosedData);
                    frame.Reuse();
                }
                return null;
            }
            
            // The check only raises an event per offending frame; those frames are still predicted
            // and buffered.
            if (RawValueThreshold > 0)
            {
                for (var i = 0; i < frames.Count; i++)
                {
                    var frame = frames[i];
                    var peakValue = ExceedThreshold(frame, RawValueThreshold);
                    if (peakValue > 0)
                    {
                        _runtime.SendEvent(new RuntimeEvent(new CodedMessage(
                            CodedMessage.ValueExceedsThresholdError,
                            $"Line {frame.PixelLine.FrameNumber} exceeds raw value threshold: {peakValue} > {RawValueThreshold}"
                            )));
                    }
                }
            }

            var stackList = BreezeApi.PredictFrameOnly(frames);
            for (var index = 0; index < frames.Count; index++)
            {
                var frameStack = stackList[index];
                FrameStackCallbackForTest?.Invoke(frameStack);
                
                _buffer.Add(frameStack);
                // With buffer size 4, a buffer reaching 8 stacks is queued for analysis and the
                // new buffer starts with its stacks 4-7, so neighbouring buffers share half their
                // stacks.
                if (_buffer.FrameStacks.Count >= _bufferDoubleSize)
                {
                    var currentBuffer = _buffer;
                    _buffer = _bufferQueue.DequeueReuseOrCreate();
                    
                    for (var i = 0; i < _bufferSize; i++)
                    {
                        _buffer.Add(currentBuffer.FrameStacks[i + _bufferSize]);
                    }
                    
                    _bufferQueue.Add(currentBuffer);
                }
            }

            return stackList;
        }

        /// <summary>
        /// Returns the first raw value above the threshold, scanning each pixel through all rows,
        /// or 0 when none is; with the caller's positive threshold a hit is always above 0.
        /// </summary>
        private static float ExceedThreshold(
            RawFrame frame,
            float maxThreshold)
        {
            for (var pixel = 0; pixel < frame.Columns.Value; pixel++)
            {
                for (var wavelength = 0; wavelength < frame.Rows.Value; wavelength++)
                {
                    var peakValue = frame[wavelength, pixel];
                    var value = frame[wavelength, pixel];
                    if (value > maxThreshold)
                    {
                        return peakValue;
                    }
                }
            }

            return 0f;
        }

        private void SendLine(PixelLineWithTimestamp pixelLine, ObjectToPixelPredictionLine dataLine)
        {
            // The lock keeps binning state consistent between HandleFrame and the analysis task;
            // the pixel line is attached first, so a binned line keeps the timestamp of its
            // group's first line.
            using var scope = _sendLineLock.EnterScope();
            dataLine.PixelLineWithTimestamp = pixelLine;
            var line = _lineBinning.Add(dataLine);
            if (line == null)
            {
                return;
            }
            
            // With rate keeping, lines wait for the trigger task; otherwise they are delivered on
            // the calling thread.
            if (_useRateKeeper)
            {
                _sendLineQueue.Enqueue(line);
            }
            else
            {
                SendQueueFrame(line);
            }
        }

        public override void OnCameraFrame()
        {
        }

        private void SendQueueFrame(ObjectToPixelPredictionLine line)
        {
            if (line == null)
            {
                return;
            }
            
            // _sendLines is reused on every call; in either mode a single caller reaches it, the
            // trigger task with rate keeping or SendLine under its lock without.
            _sendLines.Clear();
            _sendLines.Add(line);
            FramePredictedEventHandler(_sendLines, line.PixelLineWithTimestamp);
        }


        public override void OnCloseShutter()
        {
            using var scope = _handleFrameLock.EnterScope();
            // The fixed line is refilled from ShutterClosedClassId at each close, so a changed id
            // takes effect on the next close.
            _shutterClosedData.SetDataForTransfer(ShutterClosedClassId);
            _shutterIsClosed = true;
        }

        public override void OnOpenShutter()
        {
            using var scope = _handleFrameLock.EnterScope();
            // After reopening, the next analysed buffer sends from its first line again.
            _sendFirstOverlap = true;
            _shutterIsClosed = false;
            GCUtil.ForceGC();
        }

        public override void Stop()
        {
            // The trigger stops first, stacks of the partly filled buffer are released, then
            // completing the queue ends the analysis loop, which is awaited for up to 10 seconds.
            _sendQueueLineTrigger?.Stop();
            _buffer?.UnlockAndReleaseIfNoUsage();

            _bufferQueue.CompleteAdding();
            _analyseStopped.WaitOrThrow(TimeSpan.FromSeconds(10), "Timeout waiting for analyse to stop");
        }

        /// <summary>
        /// Merges each group of BinningSize lines into one by keeping the largest class value per
        /// pixel; size 1 passes lines straight through.
        /// </summary>
        private class LineBinning
        {
            private readonly ObjectToPixelPredictionLine[] _lines;
            private int _index;

            public int BinningSize => _lines.Length;

            public LineBinning(int size)
            {
                _lines = new ObjectToPixelPredictionLine[size];
            }

            public ObjectToPixelPredictionLine Add(ObjectToPixelPredictionLine dataLine)
            {
                if (_lines.Length == 1)
                {
                    return dataLine;
                }

                // Nothing is returned until the group is complete.
                _lines[_index++] = dataLine;
                if (_index != _lines.Length)
                {
                    return null;
                }

                // The result is written into the group's first line, e.g. [0,3,1] and [2,1,1] give
                // [2,3,1]; only that line object is returned.
                var max = _lines[0];
                var maxArray = max.GetReferenceToDataForTransfer();
                _index = 0;
                for (var l = 1; l < _lines.Length; l++)
                {
                    var dataArray = _lines[l].GetReferenceToDataForTransfer();
                    for (var i = 0; i < maxArray.Length; i++)
                    {
                        if (dataArray[i] > max[i])
                        {
                            max[i] = dataArray[i];
                        }
                    }
                }

                return max;
            }
        }
    }
}
