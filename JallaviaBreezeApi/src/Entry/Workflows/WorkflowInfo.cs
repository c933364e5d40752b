/*
 * Carries the settings for one workflow run: image geometry, band names, reference handling,
 * signal ranges, save and averaging flags, and camera and hardware details. Separate constructors
 * build it from a camera with a load command, from explicit geometry, from recorded measurements,
 * or from flags alone. Derived members combine ReferenceType, ConvertTo and FrameCounts to pick
 * the measurement strategy, the frame pooling and the display signal range. Get-only properties
 * can be set only in constructors, so the constructor chain fixes their values.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public class WorkflowInfo : IDisposable
    {
        /// <summary>
        /// Load command that also carries a Source string, which the camera constructor copies into
        /// Source.
        /// </summary>
        public class LoadWorkflowCommandWithSource : LoadWorkflowCommand
        {
            public string Source { get; set; } = "";
        }

        /// <summary>
        /// Null, or -1 as the first entry, means continuous acquisition. Otherwise each entry is a
        /// frame count selected by index.
        /// </summary>
        public int[] FrameCounts { get; set; }

        public bool Crop { get; }

        public BandCount BandCount { get; }

        public BandNames BandNames { get; set; }

        public RgbBands RgbBands { get; }
        public RgbBands OptimizerRgbBands { get; set; }

        public MaxSignal MaxSignal { get; set; }

        public bool IncludeAllBands { get; set; }

        public RtFramePredictor.ReferenceTypeEnum ReferenceType { get; }

        public bool SaveRaw { get; }

        public bool CalcRoot { get; set; }

        public string Source {get; set;}

        public FieldOfView FieldOfView { get; } = new FieldOfView(0);

        public LineWidth LineWidth { get; } = new LineWidth(0);

        public bool CallActions { get; set; } = true;

        public bool LiveAverage { get; set; } = true;

        public ICamera Camera { get; set; } = null;

        public InitializedMotors Motors { get; } = null;

        public LoadWorkflowCommand Command { get; } = null;

        public List<Measurement> Measurements { get; set; } = null;

        public int BaseLineOffset { get; set; } = 0;

        public float[,] TemperatureAdjustment { get; } = null;

        public float TemperatureDiff { get; }  = 0.5f;

        public bool XRayData { get; set; } = false;

        public MaxSignal MaxSignalForVisualization { get; set; } = null;

        public RtWorkflow.ReferenceConvertTo ConvertTo { get; set; } = RtWorkflow.ReferenceConvertTo.Absorbance;

        public IRtModule PreProcessModule {get; set;} = null;

        public bool UseAnalyseTree { get; set; } = true;

        public bool DynCalEnable { get; set; } = false;

        public int DynCalLines { get; set; } = 0;

        public float DynCalThreshold { get; set; } = 0.0f;

        public int DynCalNbBlockSaved { get; set; } = 0;

        public bool UseHardwareAcceleration { get; set; } = false;

        public bool SaveOnnxInputImages { get; set; }
        public string RuntimeVersion { get; set; } = "4.0.30319";

        /// <summary>
        /// ReferenceType starts from camera.HasReference through the chained constructors and is
        /// replaced when the command sets UseReferences. Cameras with dynamic calibration switch
        /// ConvertTo to Reflectance and copy their calibration settings.
        /// </summary>
        public WorkflowInfo(ICamera camera, LoadWorkflowCommand command, InitializedMotors motors = null)
            : this(camera.HasReference, new FieldOfView(camera.FieldOfView), camera)
        {
            Camera = camera;
            Motors = motors;
            Command = command;

            var groupFolder = command.GroupFolder;
            // A non-empty group folder turns on all three flags together.
            IncludeAllBands = SaveRaw = CalcRoot = !string.IsNullOrEmpty(groupFolder);

            Crop = command.Crop;
            FrameCounts = FrameCount.Parse(command.FrameCounts);
            if (command.UseReferences != null)
            {
                // When true, the reference type is parsed with Both as the default; when false, it
                // is None.
                ReferenceType = command.UseReferences.Value ? RtFramePredictor.ParseReferenceType(command.ReferenceType, RtFramePredictor.ReferenceTypeEnum.Both) : RtFramePredictor.ReferenceTypeEnum.None;
            }
            if (command is LoadWorkflowCommandWithSource loadCommand)
            {
                Source = loadCommand.Source;
            }

            XRayData = camera.IsXrayCamera();
            if (Camera is IDynCalInterface dynCal)
            {
                ConvertTo = RtWorkflow.ReferenceConvertTo.Reflectance;
                DynCalEnable = dynCal.DynCalEnable;
                DynCalLines = dynCal.DynCalLines;
                DynCalThreshold = dynCal.DynCalThreshold;
                DynCalNbBlockSaved = dynCal.DynCalNbBlockSaved;
            }
            BaseLineOffset = Camera.BaseLineOffset;
            if (Camera is ITemperatureCamera tCam)
            {
                TemperatureAdjustment = tCam.TemperatureAdjustment;
                TemperatureDiff = tCam.TemperatureDiff;
            }
            // Has to run after ReferenceType and ConvertTo are final, since UseReferences reads
            // both. A live run uses 10 as the reference range.
            MaxSignalForVisualization = GetMaxSignalForVisualization(UseReferences, ReferenceType, MaxSignal, XRayData, 10);

            ForceMeasurementEnd = command.ForceMeasurementEnd;
        }

        /// <summary>
        /// Takes the index band names and RGB bands from bandCount.
        /// </summary>
        public WorkflowInfo(bool useReferences, FieldOfView fieldOfView, LineWidth lineWidth, BandCount bandCount, MaxSignal maxSignal)
            : this(useReferences, fieldOfView, lineWidth, bandCount, bandCount.IndexBands, bandCount.RgbBands(),
                maxSignal)
        {
            
        }

        public WorkflowInfo(bool useReferences, FieldOfView fieldOfView, ICamera camera)
            : this(useReferences, fieldOfView, new LineWidth(camera.ImageWidth), new BandCount(camera.ImageHeight),
                BandNames.FromCamera(camera), RgbBands.FromCamera(camera), new MaxSignal(camera.MaxSignal))
        {
            Camera = camera;
        }

        

        /// <summary>
        /// A true useReferences means reference type Both, and false means None.
        /// </summary>
        public WorkflowInfo(bool useReferences,
            FieldOfView fieldOfView,
            LineWidth lineWidth,
            BandCount bandCount,
            BandNames bandNames,
            RgbBands rgbBands,
            MaxSignal maxSignal)
        {
            ReferenceType = useReferences ? RtFramePredictor.ReferenceTypeEnum.Both : RtFramePredictor.ReferenceTypeEnum.None;
            FieldOfView = fieldOfView;
            LineWidth = lineWidth;
            BandCount = bandCount;
            BandNames = bandNames;

            RgbBands = rgbBands;

            MaxSignal = maxSignal;
        }

        /// <summary>
        /// Needs at least one measurement. Geometry and band names come from the first
        /// measurement's raw-file header, not from the arguments.
        /// </summary>
        public WorkflowInfo(List<Measurement> measurements,
            RgbBands rgbBands, MaxSignal maxSignal,
            bool includeAllBands = true, bool saveRaw = false, bool calcRoot = false,
            bool callActions = false, bool xRayData = false) : this(MeasurementHelper.AnyMeasurementHasReferences(measurements), rgbBands, maxSignal, includeAllBands, saveRaw, calcRoot, callActions, true)
        {
            var measurement = measurements[0];
            var workflow = measurement.Workflow;
            var metaData = measurement.MetaDataProperties;
            var rawHeader = measurement.RawFile.ReadHeader();

            BandCount = rawHeader.BandCount;
            LineWidth = rawHeader.LineWidth;

            BandNames = rawHeader.BandNames;
            Measurements = measurements;

            // Reads the offset from the first measurement's metadata.
            BaseLineOffset = metaData.GetNumberInt("BaseLineOffset");
            
            ConvertTo = workflow.ConvertTo;
            XRayData = xRayData;
            // Uses the recorded workflow's reference range instead of the 10 used for live runs.
            MaxSignalForVisualization = GetMaxSignalForVisualization(UseReferences, ReferenceType, maxSignal, xRayData, workflow.MaxSignalForReferences);
        }

        /// <summary>
        /// Flag-only setup. BandCount and BandNames stay null, and LineWidth and FieldOfView keep
        /// their zero defaults.
        /// </summary>
        public WorkflowInfo(
            RtFramePredictor.ReferenceTypeEnum referenceType = RtFramePredictor.ReferenceTypeEnum.Both,
            RgbBands rgbBands = null,
            MaxSignal maxSignal = null,
            bool includeAllBands = false,
            bool saveRaw = false,
            bool calcRoot = false,
            bool callActions = true,
            bool liveAverage = true)
        {
            ReferenceType = referenceType;
            RgbBands = rgbBands;
            MaxSignal = maxSignal;
            IncludeAllBands = includeAllBands;
            SaveRaw = saveRaw;
            CalcRoot = calcRoot;
            CallActions = callActions;
            LiveAverage = liveAverage;
        }

        /// <summary>
        /// Both conditions must hold. For example, ReferenceType Both with ConvertTo None gives
        /// false.
        /// </summary>
        public bool UseReferences => !ReferenceType.Equals(RtFramePredictor.ReferenceTypeEnum.None) && ConvertTo != RtWorkflow.ReferenceConvertTo.None;

        /// <summary>
        /// A non-null FrameCounts needs at least one entry, or indexing it throws.
        /// </summary>
        public bool FrameCountContinously => FrameCounts == null || FrameCounts[0] == -1;

        public bool OnlyHolders { get; set; }

        public int CameraId
        {
            get
            {
                if (Camera == null)
                {
                    return 0;
                }
                else
                {
                    return Camera.CameraId;
                }
            }
        }

        public EvaluationTree AnalyseTree { get; internal set; }

        public bool CloneAnalyseTree { get; set; }

        public bool ForceMeasurementEnd { get; set; }

        /// <summary>
        /// Outside continuous mode, an out-of-range index falls back to the first count. For
        /// example, FrameCounts {100, 50} with index 5 measures 100 frames.
        /// </summary>
        public IMeasurementStrategy CreateMeasurementStrategy(RtWorkflow workflow, int index)
        {
            if (FrameCountContinously)
            {
                return workflow.GetMeasurementStrategy(this, Crop);
            }

            if (index < 0 || index >= FrameCounts.Length)
            {
                index = 0;
            }

            return new ByLengthMeasurementStrategy(FrameCounts[index]);
        }

        /// <summary>
        /// Raw frames stay pooled for continuous saving runs, or when segmentation (or an average
        /// not taken live) has to work on raw frames because there are no references.
        /// </summary>
        public bool KeepRawFramesInPool(RtWorkflow workflow)
        {
            if (SaveRaw && FrameCountContinously)
            {
                return true;
            }

            return !UseReferences && (workflow.HasSegmentation || !LiveAverage);
        }

        /// <summary>
        /// Reports None whenever references are not in use, whatever ConvertTo holds.
        /// </summary>
        public RtWorkflow.ReferenceConvertTo GetConvertTo()
        {
            if (UseReferences)
            {
                return ConvertTo;
            }

            return RtWorkflow.ReferenceConvertTo.None;
        }

        /// <summary>
        /// True when the workflow segments or models are present; both operands are evaluated.
        /// </summary>
        public static bool KeepAbsFramesInPool(RtWorkflow workflow, bool hasModels)
        {
            return workflow.HasSegmentation | hasModels;
        }

        public MaxSignal GetMaxSignal(bool isXray = false, float maxSignalForRefrences = 10)
        {
            return GetMaxSignalForVisualization(UseReferences, ReferenceType, MaxSignal, isXray, maxSignalForRefrences);
        }

        /// <summary>
        /// Checked in order. X-ray data always gets 65535. A white reference in use gets
        /// maxSignalForRefrences. Anything else returns maxSignal unchanged, which may be null.
        /// </summary>
        public static MaxSignal GetMaxSignalForVisualization(bool hasReferences, RtFramePredictor.ReferenceTypeEnum referenceType, MaxSignal maxSignal, bool isXray = false, float maxSignalForRefrences = 10)
        {
            if (isXray)
            {
                return new MaxSignal(65535);
            }

            if (hasReferences && RtReference.UsingWhite(referenceType))
            {
                return new MaxSignal(maxSignalForRefrences);
            }

            return maxSignal;
        }

        /// <summary>
        /// Only drops the reference to Measurements; Camera, Motors and the other members are left
        /// as they are.
        /// </summary>
        public void Dispose()
        {
            Measurements = null;
        }
    }
}
