/*
 * Reads a USB camera through OpenCV's Media Foundation backend and passes its pixels as three
 * planar 16-bit colour lines to an OnFrameCallback. The constructor lists image and camera devices
 * through WMI, and Initialize opens the one whose caption matches CameraType, reads a first frame
 * and sizes the ROI buffers from it. PreCaptureFrames starts a background CameraReader that keeps
 * refilling a ring of five frames, and TakePicture takes the newest of them as the live frame.
 * Linescan mode emits one middle row per call and refreshes the picture every few calls, while
 * Snapshot mode emits every row of a fresh picture. State picks the live frame, a black frame or a
 * white frame.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace Jallavia.Hardware.Jallavia
{
    public class RgbUsbCamera : Camera
    {
        /// <summary>
        /// Position of the chosen caption in the WMI list, passed unchanged to OpenCV as the device
        /// index.
        /// </summary>
        private int _cameraIndex = -1;
        private OpenCvSharp.VideoCapture _camera;
        /// <summary>
        /// Constant black and white frames, rebuilt at ROI width by SpatialROI, stand in for the
        /// live frame in the Shutter and WhiteReference states.
        /// </summary>
        private OpenCvSharp.Mat _darkFrame;
        private OpenCvSharp.Mat _whiteFrame;
        private OpenCvSharp.Mat _dataFrame;
        /// <summary>
        /// One buffer reused by every DataFromMat call, so each frame handed to a callback is the
        /// same instance.
        /// </summary>
        private DataBuffer _result;
        private int _startOffset;
        private int _endOffset;
        private int _effectiveWidth;
        private string _cameraType = "";

        private OpenCvSharp.Mat Frame
        {
            get
            {
                // Any state other than Shutter or WhiteReference falls through to the live frame.
                return State switch
                {
                    StateType.Shutter => _darkFrame,
                    StateType.WhiteReference => _whiteFrame,
                    _ => _dataFrame
                };
            }
        }

        public override CameraCaptureType Type => _modeOfOperation;
     
        public bool IsShutterOpen
        {
            get
            {
                return State switch
                {
                    StateType.Data => true,
                    StateType.WhiteReference => true,
                    _ => false
                };
            }
        }

        private StateType _state = StateType.Data;
        public StateType State
        {
            get => _state;
            // TakePicture runs while the old state is still set. Leaving Data therefore grabs one
            // last live frame, while entering Data from Shutter does not refresh.
            set
            {
                TakePicture();
                _state = value;
            }
        }

        private OnFrameCallback.PushTask _pushTask;
        private CameraCaptureType _modeOfOperation = CameraCaptureType.Linescan;
        /// <summary>
        /// Static, so every instance shares it and each GetAvailableDevices call replaces it.
        /// </summary>
        private static string[] _availableCameras = null;

        public static CameraTypeItem[] GetAvailableDevices(CommandArgs args)
        {
            List<string> devices = new List<string>();
            // WMI exists only on Windows; elsewhere no device is listed.
            if (OperatingSystem.IsWindows())
            using (var searcher = new ManagementObjectSearcher
                ("SELECT * FROM Win32_PnPEntity WHERE (PNPClass = 'Image' OR PNPClass = 'Camera')"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                {
                    // The caption is both the listed name and the key that Initialize matches
                    // against CameraType.
                    devices.Add(device["Caption"].ToString());
                }
            }

            _availableCameras = devices.ToArray();
            return devices.Select(d => new CameraTypeItem(d)).ToArray();
        }

        public override int ImageWidth => _effectiveWidth;
        /// <summary>
        /// Falls back to 1 when no frame exists yet.
        /// </summary>
        public override int ImageLines => Frame?.Height ?? 1;
        /// <summary>
        /// One line per colour plane.
        /// </summary>
        public override int ImageHeight => 3;
        public override string Wavelengths { get; } = "450;530;600";
        public override float MaxSignal => 255f;
        public override float Temperature => 0f;
        public override DataSize DataSize => DataSize._16Bit;
        public override Interleave Interleave => Interleave.Line;

        public override string GetName => "Rgb USB Camera";
        public override string GetCameraType => _cameraType;
        public sealed override float IntegrationTime {
            // Fixed at 0; the setter ignores assigned values.
            get => 0;
            set { }
        }

        public sealed override float FrameRate {
            get => (float)RateKeeper.Fps; 
            set
            {
                RateKeeper.UpdateFrameRate(value);
                // A snapshot emits every row as a frame, so pictures are paced at Fps divided by
                // rows: 100 fps with 480 rows gives about 0.21 pictures per second. This needs
                // Frame, so it only works after Initialize.
                _snapshotRateKeeper = new RateKeeper(RateKeeper.Fps / Frame.Rows, true);
            }
        }
        public override string RgbBands { get; set; } = "2;1;0";

        public RateKeeper RateKeeper { get; } = new RateKeeper(100, false);

        public override string SpatialROI
        {
            // Format is "start-end" in pixel columns.
            get => $"{_startOffset}-{_endOffset}";
            set
            {
                // Null or empty selects the full frame width.
                if (string.IsNullOrEmpty(value)){
                    _startOffset = 0;
                    _endOffset = Frame.Cols;
                } else{
                    // Both ends are clamped to the frame: "100-900" on a 640-column frame gives
                    // 100 and 640, so the width is 540.
                    _startOffset = System.Math.Max(0, int.Parse(value.Split("-")[0]));
                    _endOffset = System.Math.Min(Frame.Cols, int.Parse(value.Split("-")[1]));
                }
                
                _effectiveWidth = _endOffset - _startOffset;
                // Reads _dataFrame, so the setter needs a frame read first; Initialize reads one
                // before assigning.
                _darkFrame = new OpenCvSharp.Mat(_dataFrame.Rows, _effectiveWidth, _dataFrame.Type(), OpenCvSharp.Scalar.Black);
                _whiteFrame = new OpenCvSharp.Mat(_dataFrame.Rows, _effectiveWidth, _dataFrame.Type(), OpenCvSharp.Scalar.White);
                // Sized for three colour planes of the ROI width.
                _result = new DataBuffer(_effectiveWidth * 3 * (int)DataSize, 0);
            }
        }

        public RgbUsbCamera(IRuntime runtime) : base(runtime)
        {
            // Fills the static list that Initialize searches.
            GetAvailableDevices(null);
        }

        public override void Initialize(CommandArgs arguments)
        {
            _cameraType = arguments.GetValue("CameraType", "");
            // Any value other than "Linescan" selects Snapshot.
            _modeOfOperation = arguments.GetValue("Type", "Linescan") == "Linescan" ? 
                CameraCaptureType.Linescan : 
                CameraCaptureType.Snapshot;

            // Needs an exact, case-sensitive caption match.
            _cameraIndex = System.Array.IndexOf(_availableCameras, _cameraType);
            if (_cameraIndex < 0)
            {
                throw new System.ArgumentException($"{_cameraType} is unknown");
            }

            // Set for this process before the capture is created so the Media Foundation backend
            // sees it.
            System.Environment.SetEnvironmentVariable("OPENCV_VIDEOIO_MSMF_ENABLE_HW_TRANSFORMS", "0", System.EnvironmentVariableTarget.Process);
            _camera = new OpenCvSharp.VideoCapture(_cameraIndex, OpenCvSharp.VideoCaptureAPIs.MSMF);

            // Open camera
            if (!_camera.IsOpened())
            {
                if (!_camera.Open(_cameraIndex, OpenCvSharp.VideoCaptureAPIs.MSMF))
                {
                    throw new System.ArgumentException($"Could not open {_cameraType}");
                }
            }

            // Set camera properties
            var imgWidth = arguments.GetValue("ImageWidth", 640);
            // Width and height are written only when the reported value differs by more than half
            // a pixel.
            if (System.Math.Abs(_camera.Get(OpenCvSharp.VideoCaptureProperties.FrameWidth) - imgWidth) > 0.5)
            {
                _camera.Set(OpenCvSharp.VideoCaptureProperties.FrameWidth, imgWidth);
            }
            var imgHeight = arguments.GetValue("ImageHeight", 480);
            if (System.Math.Abs(_camera.Get(OpenCvSharp.VideoCaptureProperties.FrameHeight) - imgHeight) > 0.5)
            {
                _camera.Set(OpenCvSharp.VideoCaptureProperties.FrameHeight, imgHeight);
            }

            _dataFrame = new OpenCvSharp.Mat();
            // This first frame gives Frame its size, so the default ROI below covers the full
            // width.
            _camera.Read(_dataFrame);

            SpatialROI = arguments.GetValue("SpatialROI", $"0-{Frame.Cols}");
        }

        public override bool Shutter => State == StateType.Shutter;
        public override void OpenShutter() => State = StateType.Data;
        public override void CloseShutter() => State = StateType.Shutter;
        public override void CaptureFrame() => CaptureNextFrame(OnFrameCallback);
        public override void OnTakeWhiteReference() => State = StateType.WhiteReference;
        public override void OnWhiteReferenceTaken() => State = StateType.Data;

        protected override void Dispose(bool freeManagedObjectsAlso)
        {
            // Only signals the reader loop to stop; it does not wait for the loop to end.
            _cameraReader?.Stop();
            _camera?.Dispose();
            _camera = null;
        }

        private CameraReader _cameraReader = null;
        private int _dataWidth;

        public override void PreCaptureFrames()
        {
            FrameNumber = 0;
            // Bytes per colour plane: 540 columns at 2 bytes give 1080, the offset between planes
            // in DataFromMat.
            _dataWidth = _dataSize * _effectiveWidth;
            RateKeeper.Reset();

            // The reader's constructor reads five frames on this thread before its loop starts on
            // the thread pool.
            _cameraReader = new CameraReader(_camera);
            Task.Run(_cameraReader.Run);

            if (_modeOfOperation == CameraCaptureType.Linescan)
            {
                // Linescan always emits the middle row: 480 rows gives row 240.
                _startFrame = Frame.Rows / 2;
                // Lines emitted per camera frame: 100 requested fps over 30 camera fps is 3.33,
                // rounded up to 4, after which TakePicture refreshes.
                _endIndex = (int)System.Math.Ceiling(RateKeeper.Fps / _camera.Fps);
            }
            else
            {
                _snapshotRateKeeper = new RateKeeper(RateKeeper.Fps / Frame.Rows, true);
                _startFrame = 0;
                _endIndex = Frame.Rows;
            }

            if (CameraPushesFrames)
            {
                // The push task's action is one CaptureNextFrame call.
                _pushTask = OnFrameCallback.CreatePushTask(this, () =>
                {
                    CaptureNextFrame(OnFrameCallback);
                });
            }  
        }

        private void CaptureNextFrame(OnFrameCallback callback)
        {
            if (callback != null)
            {
                if (_modeOfOperation == CameraCaptureType.Linescan)
                {
                    // Paces lines at RateKeeper.Fps; TakePicture resets _currentIndex to 0 when
                    // the count is reached.
                    RateKeeper.WaitIfNeeded();

                    // If we have read all new lines
                    if (++_currentIndex >= _endIndex)
                    {
                        TakePicture();
                    }

                    // The row is selected by _startFrame.
                    callback.OnFrame(DataFromMat(_startFrame), PrecisionTime.UtcTicks, FrameNumber++, 0, 0);
                }
                else
                {
                    // Waits between whole pictures at the rate set in PreCaptureFrames or
                    // FrameRate.
                    _snapshotRateKeeper.WaitIfNeeded();

                    TakePicture();

                    // Stops early on a stop request or when the callback returns false;
                    // FrameNumber advances only for rows the callback accepted.
                    for (int row = Frame.Rows, i = 0; (i < row) && !ShouldStopCapture; i++)
                    {
                        if (!callback.OnFrame(DataFromMat(i), PrecisionTime.UtcTicks, FrameNumber, 0, 0))
                        {
                            break;
                        }

                        FrameNumber++;
                    }
                }
            }
        }

        public override void PostCaptureFrames()
        {
            // Ends the reader loop, then waits for the push task if one was created.
            _cameraReader.Stop();
            if (CameraPushesFrames)
            {
                _pushTask.WaitFinished();
            }
        }

        public override void StopCapture(CancellationToken? token = null)
        {
            // Aborts the snapshot pacing, which may be waiting between pictures, before the base
            // stop.
            _snapshotRateKeeper?.Abort();
            base.StopCapture(token);
        }

        /// <summary>
        /// Bytes per sample, matching the 16-bit DataSize.
        /// </summary>
        private static readonly int _dataSize = 2;
        private int _currentIndex;
        private int _endIndex;
        private int _startFrame;
        private RateKeeper _snapshotRateKeeper;

        /// <summary>
        /// Splits one BGR row, offset by _startOffset for live frames, into three planar
        /// 16-bit channels. Only the low byte of each sample is written, and the high bytes stay as
        /// allocated.
        /// </summary>
        private unsafe DataBuffer DataFromMat(int row)
        {
            var frame = Frame;
            if (frame != null)
            {
                // Step is the byte length of one image row, padding included.
                long step = frame.Step();
                var data = (byte*)frame.Data;
                // The live frame is full camera width, so its ROI start is skipped at 3 bytes per
                // pixel: a start of 100 gives 300 bytes. Dark and white frames are already ROI
                // width and start at 0.
                long colOffset = ReferenceEquals(frame, _dataFrame) ? _startOffset * sizeof(OpenCvSharp.Vec3b) : 0;
                byte* row_ptr = & data[row * step + colOffset];

                fixed (byte* bulk = _result.Data)
                {
                    for (int x = 0; x < _effectiveWidth; x++)
                    {
                        var pixel = (OpenCvSharp.Vec3b*)(row_ptr + (x * sizeof(OpenCvSharp.Vec3b)));

                        // Sample x sits at byte 2x in each plane; plane k begins k times
                        // _dataWidth bytes into the buffer.
                        var index = x * _dataSize;
                        bulk[index] = pixel->Item0;
                        (bulk + _dataWidth)[index] = pixel->Item1;
                        (bulk + 2 * _dataWidth)[index] = pixel->Item2;
                    }
                }
            }

            return _result;
        }

        /// <summary>
        /// Keeps five frames and rereads them in turn without pause, so a recent frame is ready
        /// whenever TakePicture asks.
        /// </summary>
        class CameraReader
        {
            private readonly OpenCvSharp.VideoCapture _camera;
            private readonly OpenCvSharp.Mat[] _dataFrames;
            /// <summary>
            /// Slot being read next or now; -1 before the loop starts.
            /// </summary>
            private int _current = -1;
            private bool _running = true;

            public CameraReader(OpenCvSharp.VideoCapture camera)
            {
                _camera = camera;
                _dataFrames = new OpenCvSharp.Mat[5];
                for (int i = 0; i < _dataFrames.Length; i++)
                {
                    _dataFrames[i] = new OpenCvSharp.Mat();
                    _camera.Read(_dataFrames[i]);
                }
            }

            /// <summary>
            /// Advances the slot before reading, so _current marks the slot currently being
            /// written.
            /// </summary>
            public void Run()
            {
                while (_running)
                {
                    if (++_current >= _dataFrames.Length)
                    {
                        _current = 0;
                    }

                    _camera.Read(_dataFrames[_current]);
                }
            }

            public OpenCvSharp.Mat Get()
            {
                // Returns the slot before _current, the last one fully read. Before Run has
                // advanced, -1 minus 1 wraps to slot 4, the last frame read in the constructor.
                // The ring's own Mat instance is returned, not a copy.
                var next = _current - 1;
                if (next < 0)
                {
                    next = _dataFrames.Length - 1;
                }

                return _dataFrames[next];
            }

            public void Stop()
            {
                // The loop ends after the read in progress.
                _running = false;
            }
        }

        private bool TakePicture()
        {
            // Only the Data state with a running reader picks up a new frame; otherwise the
            // current frames stay.
            if (_cameraReader != null && State == StateType.Data)
            {
                _dataFrame = _cameraReader.Get();
            }

            // Always restarts the linescan line count.
            _currentIndex = 0;

            return State == StateType.Data;
        }
    }
}
