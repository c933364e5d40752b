/*
 * Remote command that answers property queries by reflection: Execute picks a target object, reads
 * the property named in the Property argument and returns its text. By default the target is the
 * command itself, whose read-only properties expose runtime, reference, license, workflow,
 * threading and memory information. These getters read the fields _runtime, _cameraId, _motorId
 * and _name, which Execute sets before the lookup, so they give correct values only within that
 * call. A NodeId argument instead redirects the query to a segmentation or predictor holder, or
 * returns an expression descriptor's variables directly.
 */
using System.Linq;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Runtime.Devices.Motors;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.Breeze.Runtime.Workflows;
using System;
using System.Reflection;
using System.Globalization;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetProperty : Command
	{
		public string Source => _runtime.SourceProduct.ToString();
		public string Version => BreezeRuntimeUtil.GetVersionStr();
		public string State => _runtime.State.ToString();
		public string WorkspacePath => _runtime.WorkspacePath;
		public string WorkflowId => _runtime.WorkflowId;
		public string BreezeRuntimePath => System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
		/// <summary>
		/// The reference getters pass _cameraId, which is null unless a CameraId argument was
		/// given.
		/// </summary>
		public string HasDarkReference => (_runtime.ReferenceHandler.GetDarkReference(_cameraId) != null).ToString();
		/// <summary>
		/// Valid times are given in seconds using the invariant culture, so the text reads 90.5
		/// rather than 90,5.
		/// </summary>
		public string DarkReferenceValidTime => _runtime.ReferenceHandler.GetReferenceValidTimeSpan(SpectralReference.ReferenceType.DARK, _cameraId).TotalSeconds.ToString(CultureInfo.InvariantCulture);
		public string DarkReferenceCaptureChanged => _runtime.ReferenceHandler.GetDarkReferenceCaptureChanged(_cameraId).ToString();
		public string HasWhiteReference => (_runtime.ReferenceHandler.GetWhiteReference(_cameraId) != null).ToString();
		public string WhiteReferenceValidTime => _runtime.ReferenceHandler.GetReferenceValidTimeSpan(SpectralReference.ReferenceType.WHITE, _cameraId).TotalSeconds.ToString(CultureInfo.InvariantCulture);
		public string WhiteReferenceCaptureChanged => _runtime.ReferenceHandler.GetWhiteReferenceCaptureChanged(_cameraId).ToString();
		public string DarkReferenceFile => _runtime.ReferenceHandler.GetDarkReference(_cameraId)?.File;
		public string DarkReferenceAfterFile => _runtime.ReferenceHandler.GetDarkReferenceAfter(_cameraId)?.File;
		public string DarkReferenceWrFile => _runtime.ReferenceHandler.GetDarkReferenceWr(_cameraId)?.File;

		/// <summary>
		/// Returns the white reference's file when it has one. Otherwise, if it has frames, they
		/// are written with its header to a raw file in the workspace temp folder and that new path
		/// is returned. It is null when there is no white reference or the reference has no frames.
		/// </summary>
		public string WhiteReferenceFile
		{
			get
			{
				var w = _runtime.ReferenceHandler.GetWhiteReference(_cameraId);
				if (w != null)
				{
					if (w.File != null)
						return w.File;
					
					var frames = w.ReadFrames();
					if (frames.Count > 0)
					{
						var header = w.ReadHeader();
						var frame = frames[0];
						return RawFileWriter.WriteFramesAndHeader(_runtime.Workspace.TempPath, "Calculated from white reference intensity and latest dark reference", frames, frame.BandNames, frame.RgbBands, header.Description).File;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Unlike WhiteReferenceFile, an intensity reference without a file yields null instead of
		/// being written out.
		/// </summary>
		public string WhiteIntensityReferenceFile
		{
			get
			{
				var camera = _runtime.GetCamera(_cameraId);
				var w = _runtime.ReferenceHandler.GetWhiteIntensity(camera);
				if (w != null)
				{
					if (w.File != null)
						return w.File;
				}
				return null;
			}
		}

		public string LicenseExpiryDate => _runtime.License.GetLicenseExpiryDateString();
		/// <summary>
		/// A UTC tick count in 100 ns units, which is the format SystemTimeFormat names.
		/// </summary>
		public string SystemTime => PrecisionTime.UtcTicks.ToString();
		public string SystemTimeFormat => "Utc100NanoSeconds";
		public string AvailableCameraProviders => string.Join(";", Runtime.GetAvailableCameraProviders());

        /// <summary>
        /// Both field queries throw a coded WorkflowNotLoaded error when no workflow is loaded.
        /// FieldValue looks up the field named by the Name argument and is null when the lookup
        /// returns null.
        /// </summary>
        public string Fields => string.Join(";", GetWorkflowOrThrowIfNotLoaded().Fields);
        public string FieldValue => GetWorkflowOrThrowIfNotLoaded().GetFieldValue(_name)?.Value.ToString(CultureInfo.InvariantCulture);
        public string HardwareSettings => Runtime.GetHardwareSettings();
        public string MatrixNativeProvider => FloatMatrix.NativeProvider;
        public string PredictorThreads => RtFramePredictor.DefaultThreadCount.ToString();

        public string OnnxThreads => OnnxUtils.DefaultThreadCount.ToString();
        public string OnnxGlobalsThreadsIntra => OnnxUtils.GlobalIntra.ToString();
        public string OnnxGlobalsThreadsInter => OnnxUtils.GlobalInter.ToString();
        public string OnnxGlobalsSpinWait => OnnxUtils.SpinWait.ToString();
        public string PredictorBlockFactor => RtFramePredictor.DefaultBlockFactor.ToString();
        public string ApplyChangesChunks => ApplyChangesHandler.DefaultChunks.ToString();

        public string MemoryUsage => GC.GetTotalMemory(false).ToString();
        /// <summary>
        /// Reading either dump property creates a dump file as a side effect and returns what
        /// CreateMemoryDumpFile returns.
        /// </summary>
        public string MemoryDump => Jallavia.Breeze.Api.Util.MemoryDiagnostics.CreateMemoryDumpFile(Microsoft.Diagnostics.NETCore.Client.DumpType.Full);
        public string MemoryDumpHeap => Jallavia.Breeze.Api.Util.MemoryDiagnostics.CreateMemoryDumpFile(Microsoft.Diagnostics.NETCore.Client.DumpType.WithHeap);
        public string MultiCameraMode => _runtime.CameraLoader.MultiCameraSetting.Mode.ToString();
        public string NumberOfCameras => _runtime.CameraLoader.NumberOfCameras.ToString();

        /// <summary>
        /// With a CameraId, the first workflow session on that camera supplies the handler. Without
        /// a CameraId, or when no session matches, the runtime's main prediction mode handler is
        /// used.
        /// </summary>
        private PredictionModeHandler GetHandler()
        {
            if (_cameraId.HasValue)
            {
                foreach (var session in _runtime.WorkflowHandler.Sessions)
                {
                    if (session.Camera.CameraId == _cameraId.Value) return session.Handler;
                }
            }
            return _runtime.PredictionModeHandler;
        }

        public string VisualizationVariable => GetHandler()?.VisualizationVariable ?? "";
        public string VisualizationBlend => GetHandler()?.VisualizationBlend.ToString() ?? "";
        /// <summary>
        /// Only the object-to-pixels pipeline handler has a threshold. This getter always checks
        /// the main handler, ignoring CameraId, and any other handler type gives "0".
        /// </summary>
        public string RawValueThreshold => (_runtime.PredictionModeHandler is ObjectToPixelsPipelinePredictionModeHandler h) ? h.RawValueThreshold.ToString(CultureInfo.InvariantCulture) : "0";

        public RtWorkflow GetWorkflowOrThrowIfNotLoaded()
		{
			return _runtime.Workflow ?? throw new CodedException(CodedMessage.WorkflowNotLoaded);
		}

		private string _motorId;
		/// <summary>
		/// Position and runtime state joined by a semicolon; the position part is 0 when no MotorId
		/// was given.
		/// </summary>
		public string MotorStatus => $"{(_motorId != null ? _runtime.GetInitializedMotor(_motorId).Position : 0)};{State}";

        public string FrameRatio => RtDataFormat.ToString(CameraReader.FrameRatio, 6);

        private Runtime _runtime;
		private int? _cameraId;
		private string _name;

		public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
		{
			// This must happen first, because every getter and the NodeId branch below read
			// _runtime.
			_runtime = runtime; // Assign to field for use in getters
			object o = this;

			string nodeId = arguments.GetValueOrNull("NodeId");
			// A NodeId changes the query target, and only the first node returned for that id is
			// used.
			if (nodeId != null)
			{
				var nodeParent = _runtime.WorkflowHandler.GetNodesById(nodeId)[0];
				// Expression descriptors return straight away with variable:number pairs such as
				// "x:1;y:2", and the Property argument is never read.
				if (nodeParent.Function is IExpressionDescriptor expressionDescriptor)
				{
					var vars = expressionDescriptor.GetVariables();
					return new CommandResult(string.Join(";", vars.Select(x => x.Variable + ":" + x.Num.ToString(CultureInfo.InvariantCulture))));
				}
				if (nodeParent.Function is AbstractHolderSegmentation holder)
				{
					o = holder;
				}
				else
				{
					// Any other node function is resolved through the predictor's holder for the
					// node's analyse id. A missing predictor or a missing holder both give a
					// properties error.
					var predictor = _runtime.Predictor;
					o = null;
					if (predictor != null)
					{
						o = predictor.GetHolderByAnalyseId(nodeParent.AnalyseUid);
					}
					if (o == null)
					{
						throw new CodedException(CodedMessage.PropertiesError, "Cannot find analyse with id " + nodeParent.AnalyseUid);
					}
				}
			}

			// The optional arguments are reset on every call, so values from an earlier call on
			// this instance do not carry into this one.
			_cameraId = null;
			var camsId = arguments.GetValueOrNull("CameraId");
			if (camsId != null)
				_cameraId = RtDataFormat.ToNumberInt(camsId);

			_motorId = null;
			var motorId = arguments.GetValueOrNull("MotorId");
			if (motorId != null)
				_motorId = motorId;

			_name = null;
			var name = arguments.GetValueOrNull("Name");
			if (name != null)
				_name = name;

			string property;
			// A missing Property argument is rethrown as a PropertiesError, so every lookup
			// failure shares one code.
			try
			{
				property = arguments.GetValueOrThrowException<string>("Property");
			}
			catch (Exception e)
			{
				throw new CodedException(CodedMessage.PropertiesError, e.Message);
			}

			// The lookup uses the target's runtime type, so with a NodeId only the holder's
			// properties can be reached, not the ones declared here.
			var prop = o.GetType().GetProperty(property);
			if (prop == null)
				throw new CodedException(CodedMessage.PropertiesError, "Cannot find property with name " + property);

			// A null value becomes an empty string. The second result argument is true only for
			// text under 1000 characters.
			var value = prop.GetValue(o)?.ToString() ?? "";

			return new CommandResult(value, value.Length < 1000);
		}
	}
}
