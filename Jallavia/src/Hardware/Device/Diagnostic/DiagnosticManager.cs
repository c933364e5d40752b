/*
 * Owns one logger each for camera, prediction, object and output frames, and decides through the
 * Start path whether they record per-frame entries. Save writes the output logger's entries to a
 * semicolon-separated file, one row per output frame, and fills in buffer and queue sizes and
 * prediction time by matching frame numbers in the camera and prediction loggers. After writing it
 * clears every logger's recorded entries. Recording stops as soon as Save begins, and Start must
 * be called again to record another run.
 */
using System;
using System.IO;
using NLog;

namespace Jallavia.Hardware.Device.Diagnostic
{
    public class DiagnosticManager : AbstractLogger
    {
        
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared instance handed out by GetInstance; it stays null until the first call and again
        /// after ClearInstance.
        /// </summary>
        private static DiagnosticManager? _instance;

        private string? _diagnosticFile;

        public CameraLogger CameraLogger { get; }
        public FpsLogger FpsLogger { get; }
        public ObjectLogger ObjectLogger { get; }
        public OutLogger OutLogger { get; }
        
        /// <summary>
        /// Builds the manager lazily on first use; after ClearInstance the next call creates a new
        /// one with empty loggers.
        /// </summary>
        public static DiagnosticManager GetInstance()
        {
            return _instance ?? (_instance = new DiagnosticManager());
        }

        public static void ClearInstance()
        {
            _instance = null;
        }
        
        /// <summary>
        /// Each logger keeps a reference back to this manager so that it can check
        /// DiagnosticsIsRunning on every frame.
        /// </summary>
        public DiagnosticManager()
        {
            CameraLogger = new CameraLogger(this);
            FpsLogger = new FpsLogger(this);
            ObjectLogger = new ObjectLogger(this);
            OutLogger = new OutLogger(this);
        }

        /// <summary>
        /// The argument is used by Save as the path of the file to write, not as a folder; passing
        /// null leaves recording off.
        /// </summary>
        public void Start(string? folder)
        {
            _diagnosticFile = folder;
            Logger.Info("Start Diagnostic");
        }

        /// <summary>
        /// With an empty string recording is on, yet Save returns at its first check without
        /// writing or clearing entries.
        /// </summary>
        public bool DiagnosticsIsRunning => _diagnosticFile != null;

        public void Save()
        {
            if (string.IsNullOrEmpty(_diagnosticFile))
            {
                return;
            }

            Logger.Info("Saving diagnostics...");
            // Creates the parent directory of the target file if it is missing; the null-forgiving
            // operator assumes the path has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(_diagnosticFile)!);
            using var writer = File.CreateText(_diagnosticFile);
            // Clearing the path before the loop turns DiagnosticsIsRunning off, so loggers stop
            // appending while their lists are being read.
            _diagnosticFile = null;

            writer.WriteLine(
                "Index;Seconds;FrameNumber;DroppedFrames;BufferSize;QueueSize;CameraProcessTimeMs;CameraDeltaToPreviousFrameMs;InDiffMs;OutDiffMs;DeltaMs;TransferTimeMs;PredictionTimeMs");
            
            var index = 1;
            // Forward-only cursors into the camera and prediction lists; each search starts where
            // the previous match was found, so it assumes those lists are in the same frame order
            // as the output list.
            var cameraIndex = 0;
            var fpsIndex = 0;
            long prevFrameNumber = 0;
            
            // Row times are given relative to the first output frame's input timestamp.
            var firstInTime = OutLogger.TimeInfos.Count > 0 ? OutLogger.TimeInfos[0].In : 0;
            foreach (var timeInfo in OutLogger.TimeInfos)
            {
                var frameNumber = timeInfo.FrameNumber;
                // The gap between consecutive frame numbers minus one: after frame 10, frame 13
                // gives 2 dropped frames; a previous frame number of 0 is read as no previous row.
                var droppedFrames = prevFrameNumber == 0 ? 0 : frameNumber - (prevFrameNumber + 1);
                
                // A failed lookup leaves a cursor at -1; resetting it to 0 makes the next search
                // scan from the start of the list.
                if (fpsIndex == -1)
                {
                    fpsIndex = 0;
                }
                
                if (cameraIndex == -1)
                {
                    cameraIndex = 0;
                }

                fpsIndex = NextFpsIndex(fpsIndex, frameNumber);
                var queueSize = 0;
                long predictionTime = 0;
                // When no prediction entry matches, queue size and prediction time are written as
                // 0.
                if (fpsIndex >= 0)
                {
                    var logInfo = FpsLogger.LogInfos[fpsIndex];
                    queueSize = logInfo.QueueSize;

                    logInfo = FpsLogger.LogInfos[fpsIndex];
                    predictionTime = logInfo.PredictionTime;
                }

                cameraIndex = NextCameraIndex(cameraIndex, frameNumber);
                var bufferSize = 0;
                // When no camera entry matches, buffer size is written as 0.
                if (cameraIndex >= 0)
                {
                    var logInfo = CameraLogger.LogInfos[cameraIndex];
                    bufferSize = logInfo.BufferSize;
                }
                
                var seconds = ToSec(timeInfo.In - firstInTime);

                writer.WriteLine($"{index++};{seconds};{frameNumber};{droppedFrames};{bufferSize};{queueSize};" + // Frame info
                                 $"{ToMs(timeInfo.CameraProcessTime)};{ToMs(timeInfo.CameraDeltaToPreviousFrame)};" + // Camera info
                                 $"{ToMs(timeInfo.InDiff)};{ToMs(timeInfo.OutDiff)};{ToMs(timeInfo.Delta)};{ToMs(timeInfo.TransferTime)};" + // Out queue info
                                 $"{ToMs(predictionTime)}"); // Prediction info

                prevFrameNumber = frameNumber;
            }
            
            Logger.Info("Done!");
            // Clears the recorded entries of all four loggers once the file has been written.
            Reset();
        }

        /// <summary>
        /// Returns the first index at or after the start index whose frame number matches, or -1
        /// when there is no match or the start is negative.
        /// </summary>
        private int NextFpsIndex(int index, long frameNumber)
        {
            if (index < 0)
            {
                return -1;
            }
            
            for (var i = index; i < FpsLogger.LogInfos.Count; i++)
            {
                if (FpsLogger.LogInfos[i].FrameNumber == frameNumber)
                {
                    return i;
                }
            }

            return -1;
        }

        private int NextCameraIndex(int index, long frameNumber)
        {
            if (index < 0)
            {
                return -1;
            }
            
            for (var i = index; i < CameraLogger.LogInfos.Count; i++)
            {
                if (CameraLogger.LogInfos[i].FrameNumber == frameNumber)
                {
                    return i;
                }
            }

            return -1;
        }

        public void Reset()
        {
            CameraLogger.Reset();
            FpsLogger.Reset();
            ObjectLogger.Reset();
            OutLogger.Reset();
        }
    }
}
