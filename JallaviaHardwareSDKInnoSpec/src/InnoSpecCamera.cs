/*
 * Wraps a line-scan spectral camera behind the shared Camera interface and hands every hardware
 * call to a Wrapper instance. Settings, frame capture and shutter control pass straight through.
 * Initialize must run before Wavelengths is read, because it loads the wrapper and then builds the
 * wavelength list from the wrapper's polynomial coefficients.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System;
using System.Text;
using static Jallavia.Hardware.Device.Devices.Cameras.Camera;

namespace Jallavia.Hardware.InnoSpec
{
    /// <summary>
    /// Only reads and writes hardware through _wrapper. The one state it keeps itself is the
    /// wavelength string computed in Initialize.
    /// </summary>
    public class InnoSpecCamera : Camera
    {
        private readonly Wrapper _wrapper;
        /// <summary>
        /// Stays null until Initialize has run.
        /// </summary>
        private string _wavelength;

        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
        {
            return new[] { new CameraTypeItem("RedEye") };
        }

        public override float FrameRate
        {
            get => _wrapper.GetFrameRate();
            set => _wrapper.SetFrameRate(value);
        }

        /// <summary>
        /// Width and height are taken from the wrapper's frame dimensions in crossed order, so
        /// ImageHeight is the spectral axis that Initialize walks.
        /// </summary>
        public override int ImageWidth => _wrapper.FrameHeight;

        public override int ImageHeight => _wrapper.FrameWidth;

        public override string Wavelengths => _wavelength;

        public override float MaxSignal => 16383;

        public override float IntegrationTime
        {
            // The wrapper's exposure value is multiplied by 1000 here and divided by 1000 in the
            // setter, e.g. 0.005 from the wrapper reads as 5.
            get => (float)(_wrapper.GetExposureTime() * 1000.0);
            set => _wrapper.SetExposureTime(value / 1000.0);
        }

        /// <summary>
        /// Adding just under one before truncating rounds fractional rates up, e.g. 29.2 becomes
        /// 30.
        /// </summary>
        public int MaximumFrameRate => (int)(_wrapper.GetCameraFrameRate() + 0.999999f);

        public override float Temperature => _wrapper.GetSensorTemperature();

        public override DataSize DataSize => DataSize.uint16;

        public override Interleave Interleave => Interleave.band_sequential;

        public override string GetName => "INNO-SPEC RedEye (Legacy)";

        public override string GetCameraType => GetType().ToString();

        public InnoSpecCamera(IRuntime runtime) : base(runtime)
        {
            _wrapper = new Wrapper(this);
        }

        ~InnoSpecCamera()
        {
            Dispose(false);
        }

        public override void PreCaptureFrames()
        {
            _wrapper.PreCaptureFrames();
        }

        public override void CaptureFrame()
        {
            _wrapper.CaptureFrame(OnFrameCallback);
        }

        public override void PostCaptureFrames()
        {
            _wrapper.PostCaptureFrames();
        }

        protected override void Dispose(bool freeManagedObjectsAlso)
        {
            _wrapper.Dispose();
        }

        /// <summary>
        /// The wrapper has to be initialised before its coefficients are read. Then one wavelength
        /// per ImageHeight row x is computed as c1 + c2·x + c3·x² + c4·x³, given one decimal place
        /// and joined with ';'. With coefficients 400, 2, 0, 0 the list starts 400.0;402.0;404.0.
        /// At least four coefficients are needed.
        /// </summary>
        public override void Initialize(CommandArgs arguments)
        {
            var missingPixelsFile = arguments.GetValue<string>("MissingPixelsFilePath", null);
            _wrapper.Init(missingPixelsFile);
            var wavelengthCoefficients = _wrapper.WavelengthCoefficients;

            var coeff1 = wavelengthCoefficients[0];
            var coeff2 = wavelengthCoefficients[1];
            var coeff3 = wavelengthCoefficients[2];
            var coeff4 = wavelengthCoefficients[3];

            var wavelengthsLength = ImageHeight;

            var stringBuilder = new StringBuilder();

            for (var x = 0; x < wavelengthsLength; x++)
            {
                if (x > 0) stringBuilder.Append(';');
                stringBuilder.Append($"{coeff1 + coeff2 * x + coeff3 * x * x + coeff4 * x * x * x:F1}");
            }

            _wavelength = stringBuilder.ToString();
        }

        public override bool Shutter => _wrapper.IsShutterOpen;

        public override void CloseShutter()
        {
            _wrapper.CloseShutter();
        }

        public override void OpenShutter()
        {
            _wrapper.OpenShutter();
        }
    }
}
