/*
 * Loads a workflow and builds prediction sessions from it: one per camera for a MultiCamera in
 * line-scanner mode, otherwise a single session. It also builds the WorkflowSetup that describes
 * the loaded workflow. It drives prediction in the order InitPredict, StartPredict, StopPredict,
 * and can synchronize cameras with a motor. Every load disposes and rebuilds the sessions, and
 * StopPredict disposes and clears them, so the next InitPredict reloads the workflow through
 * Reload.
 */
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry;
using static Jallavia.Breeze.Api.Entry.MasterCache;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Util.Prediction;
using Jallavia.Breeze.Runtime.Util.Workflow;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace Jallavia.Breeze.Runtime.Workflows
{
    public class WorkflowHandler : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private Runtime _runtime;
        private bool _isDisposed;

        /// <summary>
        /// Workflow, WorkflowInfo and WorkflowSetup are set by LoadWorkflow and stay null until a
        /// workflow has been loaded.
        /// </summary>
        public RtWorkflow Workflow { get; private set; }

        public WorkflowInfo WorkflowInfo { get; private set; }

        public WorkflowSetup WorkflowSetup { get; private set; }


        /// <summary>
        /// The first session is the main one: its handler builds WorkflowSetup, and Predictor reads
        /// its predictor. Predictor is null while the list is empty.
        /// </summary>
        public readonly List<PredictSession> Sessions;

        public string WorkflowId => WorkflowSetup?.Id;
        public RtFramePredictor Predictor => Sessions.FirstOrDefault()?.Predictor;

        private MotorDriver _motor;
        /// <summary>
        /// Holds the motor synchronization tasks started by StartPredict; StopPredict waits for
        /// them and clears the list.
        /// </summary>
        private readonly List<Task> _startedTasks;

        public WorkflowHandler(Runtime runtime)
        {
            _runtime = runtime;
            Sessions = new List<PredictSession>();
            _startedTasks = [];
        }


        public WorkflowSetup LoadWorkflowFromFile(string xmlFilePath, WorkflowInfo workflowInfo)
        {
            // Uses the line width from workflowInfo as the workflow's maximum width.
            RtWorkflow workflow = new(xmlFilePath, workflowInfo.LineWidth.Value);

            return LoadWorkflow(workflow, workflowInfo);
        }

        public WorkflowSetup LoadWorkflowFromWorkspace(string workflowId, WorkflowInfo workflowInfo)
        {
            RtWorkflow workflow = _runtime.Workspace.GetWorkflow(workflowId) ??
                                  throw new Exception("Cannot find workflow with id: " + workflowId);
            // Builds a new instance from the workspace entry's file and width, so the loaded copy
            // is a separate object from the workspace's own.
            RtWorkflow copy = new(workflow.XmlFile, workflow.MaxWidth);

            return LoadWorkflow(copy, workflowInfo);
        }

        public void Save()
        {
            Workflow?.Save();
        }

        public WorkflowSetup LoadWorkflow(RtWorkflow workflow, WorkflowInfo workflowInfo)
        {
            Workflow = workflow;
            WorkflowInfo = workflowInfo;

            // The workflow's conversion overrides the one in the info only when the workflow names
            // one.
            if (Workflow.ConvertTo != RtWorkflow.ReferenceConvertTo.NoConversion)
            {
                WorkflowInfo.ConvertTo = Workflow.ConvertTo;
            }

            // Earlier sessions are disposed before the new ones are built.
            Sessions.ForEach(s => s.Dispose());
            Sessions.Clear();

            var workflowInfoToUse = workflowInfo;
            if (workflowInfo.Camera is MultiCamera {Mode: MultiCamera.MultiCameraMode.LineScanners} camM)
            {
                var multi = camM.EqualType;
                
                for (var i = 0; i < camM.Cameras.Count; i++)
                {
                    var cam = camM.Cameras[i];

                    // Camera 0 gets no server of its own. Each later camera i gets a started TCP
                    // server on port 3000 + i, so three cameras use ports 3001 and 3002.
                    DataStreamTcpServer tcpServer = null;
                    if (i > 0)
                    {
                        tcpServer = new(3000 + i, false);
                        tcpServer.Start();
                    }


                    // Each camera gets its own copy of the info with its camera set. The first
                    // camera's copy is the one used to build WorkflowSetup.
                    var workflowInfoPerCamera = CopyWorkflowInfo(workflowInfo, cam, workflowInfo.FrameCounts);
                    if (i == 0)
                    {
                        workflowInfoToUse = workflowInfoPerCamera;
                    }

                    // If the cameras are all the same type, sessions are labelled "1", "2" and so
                    // on; otherwise each is labelled with its camera's formatted type.
                    Sessions.Add(new PredictSession(_runtime, Workflow.SegmentationLevel, Workflow, workflowInfoPerCamera, i,
                        tcpServer, cam, multi ? $"{i + 1}" : cam.FormattedCameraType
                    ));
                }
            }
            else
            {
                Sessions.Add(new PredictSession(_runtime, Workflow.SegmentationLevel, Workflow, workflowInfo, 0, null, null, ""));
            }


            // At least one session is needed here; a line-scanner MultiCamera with no cameras
            // would make Sessions[0] throw.
            WorkflowSetup = CreateWorkflowSetup(Workflow, workflowInfoToUse, Sessions[0].Handler);

            return WorkflowSetup;
        }

        /// <summary>
        /// Copies only the listed settings, replaces the camera and frame counts, and sets
        /// CloneAnalyseTree for every copy.
        /// </summary>
        private static WorkflowInfo CopyWorkflowInfo(WorkflowInfo workflowInfo, ICamera camera, int[] frameCounts)
        {
            return new WorkflowInfo(camera, workflowInfo.Command, workflowInfo.Motors)
            {
                FrameCounts = frameCounts,
                ConvertTo = workflowInfo.ConvertTo,
                UseHardwareAcceleration = workflowInfo.UseHardwareAcceleration,
                SaveOnnxInputImages = workflowInfo.SaveOnnxInputImages,
                RuntimeVersion = workflowInfo.RuntimeVersion,
                CloneAnalyseTree = true
            };
        }

        /// <summary>
        /// Re initializes the FramePredictors with the previous Workflow. 
        /// Used to active new settings made on the PreProc functions.
        /// </summary>
        /// <param name="camera">Needed if WorkflowInfo was not saved due to not loaded workflow</param>
        /// <returns>false if no workflow is initiated</returns>
        public bool Reload(ICamera camera = null)
        {
            if (Workflow == null || WorkflowInfo == null)
            {
                return false;
            }

            if (camera != null)
            {
                // The stored info takes the new camera before the reload, so the rebuilt sessions
                // use it.
                WorkflowInfo.Camera = camera;
            }

            // Re-reads the XML file and rebuilds every session. The width comes from
            // WorkflowInfo.LineWidth even if the workflow first came from the workspace with its
            // own MaxWidth.
            LoadWorkflowFromFile(Workflow.XmlFile, WorkflowInfo);
            return true;
        }

        /// <summary>
        /// For Testing purpose
        /// </summary>
        public static WorkflowSetup CreateWorkflowSetupForTest(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo,
            BreezeApi breezeApi = null)
        {
            return CreateWorkflowSetup(rtWorkflow, workflowInfo,
                PredictionModeHandlerFactory.Create(rtWorkflow, breezeApi?.Predictor));
        }

        public static WorkflowSetup CreateWorkflowSetup(RtWorkflow rtWorkflow,
            WorkflowInfo workflowInfo,
            PredictionModeHandler predictionModeHandler)
        {
            // Sets the shared MasterCache instance to this workflow before converting it, so
            // building a setup for another workflow switches that shared state.
            MasterCache.Instance.SetMasterCacheInterface(rtWorkflow);
            var workflow = rtWorkflow.ToWorkflow();

            var pred = new WorkflowSetup
            {
                Name = rtWorkflow.EntryData.Name,
                Id = rtWorkflow.EntryData.Uid,
                Description = rtWorkflow.Description,
                Fields = rtWorkflow.Fields,
                CreatedTime = rtWorkflow.EntryData.CreatedDate,
                CreatedBy = rtWorkflow.EntryData.CreatedBy,
                FieldOfView = workflowInfo.FieldOfView.Value,
                Settings = rtWorkflow.PredictionMode.CreateSettings(),
                IncludeChildObjects = rtWorkflow.PredObjectEventSettings.IncludeChildObject,
                ObjectFormat = predictionModeHandler.CreateObjectFormat(rtWorkflow, workflow, workflowInfo),
                StreamFormat = predictionModeHandler.CreateStreamFormat(rtWorkflow, workflow, workflowInfo),
                Analyses = workflow.Analyses,
                AnalyseTree = workflow.AnalyseTree,
                Visualization = workflow.Visualization,
                Thumbnail = workflow.Thumbnail
            };

            return pred;
        }


        public PredictionMode GetPredictionMode()
        {
            // Regular is returned when no workflow has been loaded.
            return WorkflowSetup == null ? PredictionMode.Regular : WorkflowSetup.Settings.PredictionMode;
        }


        public void InitPredict(ICamera camera, bool createObjectShape, Runtime.FramePredictedEventHandler predictEventHandler,
            Runtime.ObjectFoundEventHandler objectFoundEventHandler, int runtimeQueueSize, IReadOnlyList<int> cameraIds = null)
        {
            // With no sessions, for example after StopPredict, Reload rebuilds them; it throws
            // only if no workflow was ever loaded.
            if (Sessions.Count == 0 && !Reload(camera))
            {
                throw new CodedException("Workflow is not loaded");
            }

            foreach (var session in Sessions)
            {
                // A null cameraIds list means every session is initialised.
                if ((cameraIds == null || cameraIds.Contains(session.Camera.CameraId)))
                {
                    session.Init(createObjectShape,
                        session.ExternalServer ? session.Server.BroadcastPrediction : predictEventHandler,
                        objectFoundEventHandler, runtimeQueueSize);
                }
            }
        }

        public void StartPredict(int[] frameCounts, Action predictionStartsEventHandler = null,
            Action captureFinished = null, MotorDriver motor = null)
        {
            _motor = motor;
            // The runtime state is set to Predicting before any session starts.
            _runtime.ReferenceHandler.State = ReferenceHandler.RuntimeState.Predicting;

            predictionStartsEventHandler?.Invoke();

            var runWithMotor = motor is not null;

            for (int i = 0; i < Sessions.Count; i++)
            {
                var session = Sessions[i];
                // Each session stops itself when its capture finishes and then calls
                // captureFinished, so with several sessions the callback runs once per session.
                session.Start(GetFrameCount(frameCounts, i), () =>
                {
                    session.Stop();
                    captureFinished?.Invoke();
                }, runWithMotor);
            }

            if (runWithMotor)
            {
                var motorPosition = motor.Position;
                Logger.Info("Start capture on motor position " + DataFormat.ToString(motorPosition, 6));

                // All cameras finish their ignored frames before any motor synchronization starts.
                Sessions.ForEach(x => x.Camera.WaitUntilIgnoredFrames());

                if (Sessions.Count > 1)
                {
                    // Finds the largest offset difference between any two cameras. For example,
                    // offsets 0, 5 and 2 give pairs 5, 2 and 3, so the result is 5.
                    var maxDiff = Sessions.SelectMany((_, index) => Sessions.Skip(index + 1),
                        (s1, s2) => Math.Abs(s1.Camera.Offset - s2.Camera.Offset)
                    ).Max();

                    if (maxDiff == 0)
                    {
                        // When all offsets are equal, one task waits for the first camera to reach
                        // the start position and then releases all cameras together.
                        var first = Sessions[0].Camera;
                        _startedTasks.Add(Task.Run(() =>
                        {
                            first.WaitForCameraToReachStartPosition(motor, motorPosition + first.Offset);
                            Sessions.ForEach(s => s.Camera.StopIgnoringFrames());
                        }));
                    }
                    else
                    {
                        // When offsets differ, each camera synchronizes on its own start position,
                        // the motor position plus its offset.
                        Sessions.ForEach(session => _startedTasks.Add(Task.Run(() =>
                        {
                            session.Camera.SynchronizeWithMotor(motor, motorPosition + session.Camera.Offset);
                        })));
                    }
                }
                else
                {
                    Sessions.ForEach(session => _startedTasks.Add(Task.Run(() =>
                    {
                        // A single camera starts at the motor position with no offset added.
                        session.Camera.SynchronizeWithMotor(motor, motorPosition);
                    })));
                }
            }
        }

        /// <summary>
        /// Returns -1 for a null array. Missing entries reuse the last value: [100, 200] with i = 3
        /// gives 200 and logs a warning. An empty array makes frameCounts[^1] throw.
        /// </summary>
        private static int GetFrameCount(int[] frameCounts, in int i)
        {
            if (frameCounts == null)
            {
                return -1;
            }

            if (i < frameCounts.Length)
            {
                return frameCounts[i];
            }

            Logger.Warn($"FrameCounts: [{string.Join(", ", frameCounts)}], i = {i}");
            return frameCounts[^1];
        }


        public void StopPredict(IBreezeProgress pManager, bool waitForPredictToStop = true)
        {
            // The motor is stopped only while it is scanning, but its reference is dropped either
            // way.
            if (_motor is not null)
            {
                if (_motor.State == MotorDriver.ScanState.Scanning)
                {
                    _motor.Stop(true);
                }

                _motor = null;
            }

            // Every step runs even after an earlier one fails, and only the last error is kept. It
            // is rethrown after the sessions are disposed and the state is back to Idle.
            Exception ex = null;
            ErrorUtil.Run(() => Task.WaitAll(_startedTasks), e => { ex = e; });
            _startedTasks.Clear();
            Sessions.ForEach(s => ErrorUtil.Run(s.Stop, e => { ex = e; }));
            Sessions.ForEach(s => ErrorUtil.Run(() => s.WaitFinished(pManager, waitForPredictToStop),
                e => { ex = e; }));
            Sessions.ForEach(s => s.Dispose());
            Sessions.Clear();

            _runtime.ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle;
            if (ex is not null)
            {
                Logger.Error(ex, "Error on stop predict");
                throw ex;
            }
        }

        /// <summary>
        /// Needs a loaded Workflow and throws if the id is not in its tree. Matching nodes from
        /// each session's predictor are added after it, and sessions without a match are skipped.
        /// </summary>
        public List<FunctionTreeNode> GetNodesById(string nodeId, bool includeSessions = false)
        {
            List<FunctionTreeNode> nodes = [];

            FunctionTreeNodeWithId node = Workflow.AnalyseTree.GetNodeById(nodeId);
            if (node != null)
            {
                nodes.Add(node);
            }
            else
            {
                throw new Exception("Cannot find node with id " + nodeId);
            }

            if (includeSessions)
            {
                Sessions.ForEach(s =>
                {
                    FunctionTreeNodeWithId n = s.Predictor.AnalyseTree.GetNodeById(nodeId);
                    if (n != null)
                    {
                        nodes.Add(n);
                    }
                });
            }

            return nodes;
        }

        /// <summary>
        /// Disposes and clears the sessions only once. The motor and the started tasks are left
        /// untouched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    foreach (var session in Sessions)
                    {
                        session.Dispose();
                    }

                    Sessions.Clear();
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
