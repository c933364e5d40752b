/*
 * Applies a property assignment from a remote command, either to workflow nodes or to this command
 * object. With NodeId, the first node whose function is an expression descriptor gets a variable
 * set and the command ends there. Segmentation holders and the predictor's holders for the other
 * nodes are collected as targets, and the workflow is saved afterwards. Without NodeId, the
 * command object itself is the target. Its write-only string properties forward the value to
 * prediction handlers, static settings, the workspace or the reference handler. An optional
 * CameraId limits the handler and reference properties to that camera.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree;
using FunctionTree = Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.Breeze.Runtime.Workflows;
using Type = System.Type;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

/// <summary>
/// Sets properties from the Runtime
/// </summary>
public class SetProperty : Command
{
    /// <summary>
    /// These fields are reset on every Execute. The property setters below are called by reflection
    /// during that same call, and they read them to reach the current runtime, progress and camera
    /// filter.
    /// </summary>
    private Runtime _runtime = null!;
    private IBreezeProgress? _progress;
    private int _cameraId = -1;
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Execute the set property command. If arguments is one key-value-pair, then it is used to set to the runtime itself.
    /// If there is multiple key-values, then the first key must be a nodeId, and a lookup is performed to find the 
    /// holder for that nodes and then the rest of the key-values are used to update the holder. 
    /// </summary>
    /// <param name="arguments"></param>
    /// <param name="runtime"></param>
    /// <returns>Command result</returns>
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var save = false;
        try
        {
            _runtime = runtime;
            _progress = arguments.ProgressManager;
            _cameraId = -1;
            List<object> changables = new();
            var nodeId = arguments.GetValueOrNull("NodeId");
            if (nodeId != null)
            {
                // Saving is armed before the node loop. The finally block therefore saves even on
                // the early return for expression descriptors, and also when an exception occurs.
                save = true;
                foreach (FunctionTree.FunctionTreeNode node in _runtime.WorkflowHandler.GetNodesById(nodeId, true))
                {
                    if (node.Function is IExpressionDescriptor functionHolder)
                    {
                        functionHolder.SetVariable(arguments.GetValue("Key"), arguments.GetValue("Value"));
                        return new CommandResult();
                    }

                    if (node.Function is AbstractHolderSegmentation holderSegmentation)
                    {
                        changables.Add(holderSegmentation);
                    }
                    else
                    {
                        // A null predictor triggers a workflow reload first. The following line
                        // assumes the reload produced one.
                        if (_runtime.Predictor == null)
                        {
                            _runtime.WorkflowHandler.Reload();
                        }
                        changables.Add(_runtime.Predictor!.GetHolderByAnalyseId(node.AnalyseUid!));
                    }
                }
            }
            else
            {
                changables.Add(this); // Set untargeted instead
                // A CameraId of -1, the default, means every camera for handler and reference
                // properties.
                _cameraId = arguments.GetValueInt("CameraId", -1);
            }

            foreach (var target in changables)
            {
                var (property, value) = arguments.GetPropertyValue(target);

                var code = Type.GetTypeCode(property.PropertyType);
                // For the string properties of this class the type code is String, so the setter
                // gets the raw text and parses it itself. For example, "true" for
                // VisualizationBlend reaches bool.Parse.
                property.SetValue(target, Convert.ChangeType(value, code, CultureInfo.InvariantCulture));
            }
        
            return new CommandResult();
        }
        finally
        {
            if (save)
            {
                runtime.WorkflowHandler.Save();
            }
        }
    }
    
    /// <summary>
    /// Collects prediction handlers from workflow sessions that have one: all of them when the
    /// camera filter is -1, otherwise only the sessions whose camera ID matches.
    /// </summary>
    private List<PredictionModeHandler> GetHandlers()
    {
        List<PredictionModeHandler> handlers = new();
        foreach (var session in _runtime.WorkflowHandler.Sessions)
        {
            if (session.Handler != null)
            {
                if (_cameraId == -1 || session.Camera.CameraId.Equals(_cameraId))
                {
                    handlers.Add(session.Handler);
                }
            }
        }

        return handlers;
    }

    #region Properties

    public string VisualizationVariable
    {
        set => GetHandlers().ForEach(h => h.VisualizationVariable = value);
    }

    public string VisualizationVariableMinMax
    {
        set => GetHandlers().ForEach(h => h.VisualizationVariableMinMax = value);
    }

    public string VisualizationBlend
    {
        set => GetHandlers().ForEach(h => h.VisualizationBlend = bool.Parse(value));
    }
    
    public string RawValueThreshold
    {
        // Only ObjectToPixelsPipeline handlers take the threshold; other handlers are skipped
        // without notice.
        set => GetHandlers().ForEach(h =>
        {
            if (h is ObjectToPixelsPipelinePredictionModeHandler oph)
            {
                oph.RawValueThreshold = float.Parse(value, CultureInfo.InvariantCulture);
            }
        });
    }

    public string IntegrationTestThrowNpeOnNext
    {
        set => WorkflowEvaluation.IntegrationTestThrowNpeOnNext = bool.Parse(value);
    }

    public string MeasurementSettingsChanged
    {
        // The assigned text is ignored here. Setting this property just reloads the measurement
        // settings, as ReloadWorkflows, ForceGC, UpdateReferenceCache and ClearMeasurementCache
        // also ignore their value.
        set => _runtime.Workspace.MeasurementSettings.Reload();
    }

    public string ReloadWorkflows
    {
        set => _runtime.Workspace.Reload();
    }

    public string PredictorThreads
    {
        set => RtFramePredictor.DefaultThreadCount = RtDataFormat.ToNumberInt(value);
    }

    public string OnnxThreads
    {
        set => OnnxUtils.DefaultThreadCount = RtDataFormat.ToNumberInt(value);
    }

    public string OnnxGlobalsThreadsIntra
    {
        set => OnnxUtils.GlobalIntra = RtDataFormat.ToNumberInt(value);
    }

    public string ForceGC
    {
        set
        {
            Logger.Info($"Memory used before collection:       {GC.GetTotalMemory(false):N0}");
            GCUtil.ForceGC();
            // Passing true lets a full collection run before memory is measured, so the second
            // figure reflects memory after collection.
            Logger.Info($"Memory used after collection:        {GC.GetTotalMemory(true):N0}");
        }
    }

    public string OnnxGlobalsThreadsInter
    {
        set => OnnxUtils.GlobalInter = RtDataFormat.ToNumberInt(value);
    }

    public string OnnxGlobalsSpinWait
    {
        set => OnnxUtils.SpinWait = bool.Parse(value);
    }

    public string PredictorBlockFactor
    {
        set => RtFramePredictor.DefaultBlockFactor = RtDataFormat.ToNumberInt(value);
    }

    public string ApplyChangesChunks
    {
        set => ApplyChangesHandler.DefaultChunks = RtDataFormat.ToNumberInt(value);
    }

    public string MultiCameraMode
    {
        set
        {
            // The previous setting is kept so that references are reloaded, without clearing the
            // cache, only when the runtime is idle and the parsed setting differs.
            MultiCamera.MultiCameraSetting multiCameraSetting = _runtime.CameraLoader.MultiCameraSetting;
            _runtime.CameraLoader.MultiCameraSetting = MultiCamera.MultiCameraSetting.Parse(value, _cameraId);
            if (_runtime.State.Equals(ReferenceHandler.RuntimeState.Idle) && multiCameraSetting != _runtime.CameraLoader.MultiCameraSetting)
            {
                UpdateAndClearReferenceCache(false);
            }
        }
    }

    public string SystemTime
    {
        // Expects a string in ISO8601 format
        set => PrecisionTime.ReCreateInstance(value);
    }

    public string FrameRatio
    {
        set => Api.CameraReader.FrameRatio = RtDataFormat.ToNumberFloat(value);
    }

    public string UpdateReferenceCache
    {
        set => UpdateAndClearReferenceCache(true);
    }

    /// <summary>
    /// With no camera filter, references are refreshed from the latest files for every loaded
    /// camera. Otherwise only the one camera is refreshed, if it is found. The flag decides whether
    /// the cache is cleared.
    /// </summary>
    private void UpdateAndClearReferenceCache(bool clear)
    {
        if (_cameraId == -1)
        {
            foreach (var camera in _runtime.CameraLoader.GetCameras())
            {
                _runtime.ReferenceHandler.SetAllReferencesFromLatestFiles(camera, clear, _progress);
            }
        } else if (_runtime.GetCamera(_cameraId) is {} camera)
        {
            _runtime.ReferenceHandler.SetAllReferencesFromLatestFiles(camera, clear, _progress);
        }
    }

    public string DarkReferenceValidTime
    {
        // The value is whole seconds, so "300" makes dark references valid for five minutes.
        set => _runtime.GetMeasurementSettings.DarkReferenceValid = TimeSpan.FromSeconds(RtDataFormat.ToNumberInt(value));
    }

    public string WhiteReferenceValidTime
    {
        set => _runtime.GetMeasurementSettings.WhiteReferenceValid = TimeSpan.FromSeconds(RtDataFormat.ToNumberInt(value));
    }

    public string ClearMeasurementCache
    {
        set => MeasurementCache.ClearInstance();
    }

    #endregion
}
