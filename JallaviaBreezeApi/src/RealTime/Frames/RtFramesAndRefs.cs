/*
 * Bundles one real-time step's frame stacks with the white and dark references, measurement,
 * camera, motors and reference handler that go with them. One constructor takes the references
 * directly; the other picks the entries for this camera out of an RtReference, indexed by camera
 * id, and also sets the multi-camera mode and the averaged references. CleanUp releases the frame
 * stacks and the measurement and detaches every hardware and reference link. The white and dark
 * references are cleaned as well only if the caller asks for it.
 */
using System.Collections.Concurrent;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime.Frames;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Breeze.Api.RealTime
{
    public partial class RtFramesAndRefs
    {
        /// <summary>
        /// Set to null by CleanUp after its stacks are released.
        /// </summary>
        public RtFrameStackList Frames { get; private set; }

        public Measurement Measurement { get; private set; }

        public float[] RootSpectrum { get; set; }

        public WhiteReference WhiteReference { get; private set; }

        public DarkReference DarkReference { get; private set; }
        /// <summary>
        /// Only the RtReference constructor sets this and AverageWhiteReference; the other
        /// constructor leaves both null.
        /// </summary>
        public FloatFrame AverageDarkReference { get; private set; }
        public FloatFrame AverageWhiteReference { get; private set; }
        public MultiCamera.MultiCamera.MultiCameraMode MultiCameraMode { get; }

        public Camera Camera { get; private set; }

        public InitializedMotors Motors { get; private set; }

        public ReferenceHandler ReferenceHandler { get; private set; }
        public MetaDataProperties MetaDataProperties { get; }

        /// <summary>
        /// The metadata found are those of the measurement, a set of their own without one.
        /// </summary>
        public RtFramesAndRefs(RtFrameStackList frameStackList, WhiteReference whiteReference, DarkReference darkReference,
            Measurement measurement = null, Camera camera = null, InitializedMotors motors = null, ReferenceHandler referenceHandler = null)
        {
            Frames = frameStackList;
            WhiteReference = whiteReference;
            DarkReference = darkReference;
            Measurement = measurement;
            Camera = camera;
            Motors = motors;
            ReferenceHandler = referenceHandler;
            MetaDataProperties = measurement?.MetaDataProperties ?? new MetaDataProperties();
        }

        public RtFramesAndRefs(
            RtFrameStackList frameStackList,
            RtReference references,
            Measurement measurement = null,
            Camera camera = null,
            InitializedMotors motors = null,
            ReferenceHandler referenceHandler = null)
            : this(
                frameStackList,
                references.WhiteReference[camera?.CameraId ?? 0],
                references.DarkReference[camera?.CameraId ?? 0],
                measurement,
                camera,
                motors,
                referenceHandler)
        {
            // Runs after the chained constructor has stored the frames, references and
            // measurement.
            MultiCameraMode = references.MultiCameraMode;
            AverageDarkReference = references.AverageDarkReference[camera?.CameraId ?? 0];
            AverageWhiteReference = references.AverageWhiteReference[camera?.CameraId ?? 0];
        }

        /// <summary>
        /// Null members are skipped, so calling it twice does no more work; AverageDarkReference,
        /// AverageWhiteReference, RootSpectrum and MetaDataProperties are left as they are.
        /// </summary>
        public void CleanUp(bool clearReferences = true)
        {
            if (Frames != null)
            {
                Frames.ReleaseFrameStacks();
                Frames = null;
            }
            if (WhiteReference != null && clearReferences)
                WhiteReference.CleanUp();
            // Cleared even when clearReferences is false, so with false the references are only
            // detached from this object, not cleaned.
            WhiteReference = null;
            if (DarkReference != null && clearReferences)
                DarkReference.CleanUp();
            DarkReference = null;
            if (Measurement != null)
            {
                Measurement.CleanUp();
                Measurement = null;
            }
            Camera = null;
            Motors = null;
            ReferenceHandler = null;
        }
    }
}
