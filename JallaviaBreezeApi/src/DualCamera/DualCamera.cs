/*
 * Combines two cameras into one Camera that a caller drives as a single device. Settings and
 * lifecycle calls go to both cameras, while most read values come from the first. During Capture,
 * each camera fills its own CameraFrameQueue on a background task. The capture loop takes one
 * frame from each queue and merges them into one shared output buffer, using the subclass's
 * strategy: side by side, bands stacked at a common width, or not merged. The queues match
 * differing frame rates by repeating or skipping frames, and StopCapture completes the queues so a
 * loop blocked on Take ends.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.HardwareSDK.Device;
using Jallavia.HardwareSDK.Device.Devices.Cameras;
using Jallavia.HardwareSDK.Device.Devices.Motors;
using Jallavia.HardwareSDK.Device.Util;

namespace Jallavia.Breeze.Api.DualCamera
{
	public abstract class DualCamera : Camera
	{
		public readonly Camera Camera1;
		/// <summary>
		/// Always holds exactly two cameras, in constructor order, so index 0 is Camera1.
		/// </summary>
		public readonly List<Camera> Cameras = new List<Camera>();
		public readonly MotorDriver Motor;
		public readonly DualCameraMode Mode;
		/// <summary>
		/// Largest absolute Offset difference between the cameras. With two cameras this is
		/// |Offset1 - Offset2|. SynchronizeWithMotor checks whether it is zero to choose a sync
		/// path.
		/// </summary>
		private readonly float _maxOffsetDiff;
		public readonly List<CameraFrameQueue> _cameraFrameQueues = new List<CameraFrameQueue>();
		private readonly CameraFrameQueue _cameraFrameQueue1;
		private readonly CameraFrameQueue _cameraFrameQueue2;
		/// <summary>
		/// One output buffer that every capture iteration overwrites and passes to the callback.
		/// Each subclass constructor allocates it at the merged size.
		/// </summary>
		private PixelLineWithTimestamp _baseFrame;

		public enum DualCameraMode
		{
			None, Parallel, ScaleUp, ScaleDown, Primary, Secondary, SeparateFiles
		}

		/// <summary>
		/// SeparateFiles counts as dual but not merged. None, Primary and Secondary count as
		/// single.
		/// </summary>
		public static bool IsDual(DualCameraMode mode)
		{
			return !IsSingle(mode);
		}
		
		public static bool IsMerged(DualCameraMode mode)
		{
			return IsDual(mode) && mode != DualCameraMode.SeparateFiles;
		}
		
		public static bool IsSingle(DualCameraMode mode)
		{
			return mode == DualCameraMode.None ||
			       mode == DualCameraMode.Primary ||
			       mode == DualCameraMode.Secondary;
		}

		private DualCamera(Camera camera1, Camera camera2, MotorDriver motor, DualCameraMode mode)
		{
			Camera1 = camera1;
			Cameras.Add(camera1);
			Cameras.Add(camera2);
			Motor = motor;
			Mode = mode;
			// Output width each queue is told to fit. For widths 640 and 1024 this gives 1664 in
			// Parallel, 640 in ScaleDown and 1024 in ScaleUp. Modes other than the four listed
			// throw, so single modes cannot build a DualCamera.
			int widthLimit = mode switch
			{
				DualCameraMode.Parallel => Cameras.Sum(c => c.ImageWidth),
				DualCameraMode.ScaleDown => Cameras.Min(c => c.ImageWidth),
				DualCameraMode.ScaleUp => Cameras.Max(c => c.ImageWidth),
				DualCameraMode.SeparateFiles => 0,
				_ => throw new ArgumentException("Invalid dual camera mode")
			};
			_maxOffsetDiff = Cameras.SelectMany((firstCamera, index) => Cameras.Skip(index + 1), 
					(firstCamera, secondCamera) => Math.Abs(firstCamera.Offset - secondCamera.Offset)).Max();
			// Each queue receives the other camera's frame rate so it can pick a rate-matching
			// TakeMode.
			_cameraFrameQueue1 = new CameraFrameQueue(camera1, camera2.FrameRate, widthLimit, mode);
			_cameraFrameQueue2 = new CameraFrameQueue(camera2, camera1.FrameRate, widthLimit, mode);
			_cameraFrameQueues.Add(_cameraFrameQueue1);
			_cameraFrameQueues.Add(_cameraFrameQueue2);
		}

		public override string GetName => "Dual Camera: " + string.Join(" + ", Cameras.Select(c => c.GetName));
		public override string GetCameraType => "Dual Camera: " + string.Join(" + ", Cameras.Select(c => c.GetCameraType));

		/// <summary>
		/// Read-only state comes from Camera1. The settable properties below instead write the
		/// value to both cameras.
		/// </summary>
		public override bool Shutter => Camera1.Shutter;
		public override float Temperature => Camera1.Temperature;
		public override DataSize DataSize => Camera1.DataSize;
		public override Interleave Interleave => Camera1.Interleave;

		public override string RgbBands
		{
			get => Camera1.RgbBands;
			set => Camera1.RgbBands = value;
		}

		/// <summary>
		/// Compares camera types without regard to case, so "X" and "x" count as equal.
		/// </summary>
		public bool EqualType => Cameras.Select(c => c.GetCameraType.ToLowerInvariant()).Distinct().Count() == 1;

		public override float IntegrationTime
		{
			get => Camera1.IntegrationTime;
			set => Cameras.ForEach(c => c.IntegrationTime = value);
		}

		public override float FrameRate
		{
			get => Camera1.FrameRate;
			set => Cameras.ForEach(c => c.FrameRate = value);
		}

		public override float MaxSignal => Cameras.Max(c => c.MaxSignal);
		/// <summary>
		/// Subclasses may override this. DualCameraScale substitutes the camera whose width the
		/// output uses, which then drives FieldOfView and single-camera motor sync.
		/// </summary>
		protected virtual Camera ReferenceCamera => Camera1;
		public override float FieldOfView => ReferenceCamera.FieldOfView;
		public override void CloseShutter() => Cameras.ForEach(c => c.CloseShutter());
		public override void OnTakeWhiteReference() => Cameras.ForEach(c => c.OnTakeWhiteReference());
		public override void OnWhiteReferenceTaken() => Cameras.ForEach(c => c.OnWhiteReferenceTaken());
		public override bool HasReference => Cameras.All(c => c.HasReference);
		public override void Dispose(bool freeManagedObjectsAlso)
		{
		}

		public override void Initialize(CommandArgs arguments)
		{
		}

		public override long FrameNumber
		{
			get => Camera1.FrameNumber;
			set => Cameras.ForEach(c => c.FrameNumber = value);
		}

		public override void WaitUntilIgnoredFrames() => Cameras.ForEach(c => c.WaitUntilIgnoredFrames());
		public override void WaitWhileCapturing() => Cameras.ForEach(c => c.WaitWhileCapturing());
		public override void OpenShutter() => Cameras.ForEach(c => c.OpenShutter());
		public override void PreCaptureWarmup() => Cameras.ForEach(c => c.PreCaptureWarmup());
		public override void PreCaptureFrames() => Cameras.ForEach(c => c.PreCaptureFrames());
		public override void CaptureFrame() => Cameras.ForEach(c => c.CaptureFrame());
		/// <summary>
		/// Cameras are stopped before the queues are completed. Completing the queues makes a
		/// Capture loop blocked in Take throw InvalidOperationException and exit.
		/// </summary>
		public override void StopCapture()
		{
			Cameras.ForEach(c => c.StopCapture());
			_cameraFrameQueues.ForEach(q => q.CleanUp());
			base.StopCapture();
		}
		
		/// <summary>
		/// When both offsets match, only the reference camera waits for the start position. Both
		/// cameras then toggle frame ignoring together so they start on the same motor position.
		/// Otherwise each camera waits for its own offset-shifted position.
		/// </summary>
		public override void SynchronizeWithMotor(MotorDriver motor, float motorPosition)
		{
			if (_maxOffsetDiff == 0)
			{
				ReferenceCamera.WaitForCameraToReachStartPosition(motor, motorPosition + ReferenceCamera.Offset);
				Cameras.ForEach(c => c.ToggleIgnoreFrames());
			}
			else
			{
				Cameras.ForEach(c => c.SynchronizeWithMotor(motor, motorPosition + c.Offset));
			}
		}

		public override void Capture(Action<PixelLineWithTimestamp> action, int frameCount, bool ignoreFrames)
		{
			// Each queue captures on its own thread-pool task. This loop is the only consumer and
			// pairs one frame from each queue per output line.
			_cameraFrameQueues.ForEach(q => Task.Run(() => q.Capture(ignoreFrames, frameCount)));
			// -1 means capture until ShouldStopCapture is set or the queues are completed.
			int selectedFrameCount = frameCount == -1 ? int.MaxValue : frameCount;
			try
			{
				for (int count = 0; !ShouldStopCapture && count < selectedFrameCount; count++)
				{
					var f1 = _cameraFrameQueue1.Take();
					var f2 = _cameraFrameQueue2.Take();
					// Frame number and timing metadata always come from camera 1's frame.
					_baseFrame.FrameNumber = f1.PixelLine.FrameNumber;
					_baseFrame.InTime = f1.PixelLine.InTime;
					_baseFrame.CameraDeltaToPreviousFrame = f1.PixelLine.CameraDeltaToPreviousFrame;
					_baseFrame.CameraProcessTime = f1.PixelLine.CameraProcessTime;
					MergeFramesAccordingToStrategy(f1, f2);
					// Frames go back to their pools right after merging. Their pixels are already
					// copied into _baseFrame, so action sees only that buffer.
					_cameraFrameQueue1.Return(f1);
					_cameraFrameQueue2.Return(f2);
					action(_baseFrame);
				}
			}
			catch (InvalidOperationException)
			{
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected abstract void MergeFramesAccordingToStrategy(RawFrame f1, RawFrame f2);

		public override void PostCaptureFrames() => Cameras.ForEach(c => c.PostCaptureFrames());
		
		public override void AddSpecificProperties(MetaDictionary dictionary)
		{
			dictionary.Add("DualCameraMode", Mode.ToString());
			// The lambda captures index and increments it, so the two cameras get the prefixes
			// "Camera1" and "Camera2".
			int index = 1;
			Cameras.ForEach(c => AddProperties(dictionary, c, $"Camera{index++}"));
		}

		private static void AddProperties(MetaDictionary dictionary, Camera camera, string name)
		{
			dictionary.Add($"{name}MaxSignal", camera.MaxSignal);
			dictionary.Add($"{name}FrameRate", camera.FrameRate);
			dictionary.Add($"{name}Wavelength", camera.ImageHeight);
			dictionary.Add($"{name}IntegrationTime", camera.IntegrationTime);
			dictionary.Add($"{name}CameraName", camera.GetName);
			dictionary.Add($"{name}Type", camera.GetCameraType);
			dictionary.Add($"{name}PixelsPerLine", camera.ImageWidth);
			dictionary.Add($"{name}FieldOfView", camera.FieldOfView);
			dictionary.Add($"{name}RgbBands", camera.RgbBands);
			var rtReferenceTarget = camera.ReflectanceTarget;
			// The reflectance target is recorded only when a target exists and its File is
			// non-null.
			if (rtReferenceTarget is { File: { } })
			{
				dictionary.Add($"{name}ReflectanceTarget", rtReferenceTarget.File);
			}
		}

		public static DualCamera Create(DualCameraMode mode, Camera camera1, Camera camera2, MotorDriver motor)
		{
			// Primary, Secondary and None have no dual implementation and throw.
			return mode switch
			{
				DualCameraMode.Parallel => new DualCameraParallel(camera1, camera2, motor),
				DualCameraMode.ScaleUp => new DualCameraScale(camera1, camera2, RawFrame.CombinationStrategy.ScaleUp, motor),
				DualCameraMode.ScaleDown => new DualCameraScale(camera1, camera2, RawFrame.CombinationStrategy.ScaleDown, motor),
				DualCameraMode.SeparateFiles => new DualCameraSeparateFiles(camera1, camera2, motor),
				_ => throw new NotImplementedException()
			};
		}

		public class DualCameraParallel : DualCamera
		{
			public DualCameraParallel(Camera camera1, Camera camera2, MotorDriver motor = null) : base(camera1, camera2, motor, DualCameraMode.Parallel)
			{
				// Side-by-side merging needs matching band counts, because each output band row
				// holds both cameras' pixels.
				if (camera1.ImageHeight != camera2.ImageHeight)
				{
					throw new Exception($"Parallel mode: Number of bands in Camera 1 ({camera1.ImageHeight} bands) must be equal to Camera 2 ({camera2.ImageHeight} bands)");
				}
				// Output width is the sum of both widths, for example 640 + 1024 = 1664 columns.
				// The buffer holds that many columns times the bands times (int)DataSize.
				int frameWidth = camera1.ImageWidth + camera2.ImageWidth;
				ImageWidth = frameWidth;
				var byteArray = new byte[frameWidth * camera1.ImageHeight * (int)camera1.DataSize];
				_baseFrame = new PixelLineWithTimestamp(new DataBuffer(ref byteArray));
			}

			public override int ImageWidth { get; }
			public override int ImageHeight => Camera1.ImageHeight;
			public override string Wavelengths => Camera1.Wavelengths;  
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			protected override void MergeFramesAccordingToStrategy(RawFrame f1, RawFrame f2) => f1.MergeParallel(f2, _baseFrame.PixelData.Data, ImageHeight);
		}
		
		public class DualCameraScale : DualCamera
		{
			private readonly RawFrame.CombinationStrategy _strategy;
			private readonly Camera _referenceCamera;

			public DualCameraScale(Camera camera1, Camera camera2, RawFrame.CombinationStrategy strategy, MotorDriver motor = null) : base(camera1, camera2, motor,
				strategy == RawFrame.CombinationStrategy.ScaleDown ? DualCameraMode.ScaleDown : DualCameraMode.ScaleUp)
			{
				_strategy = strategy;
				_referenceCamera = GetReferenceCamera(camera1, camera2, strategy);
				int frameWidth = _referenceCamera.ImageWidth;
				// Bands are stacked, so the output height is the sum of both band counts and the
				// wavelength lists are joined with ";". Both cameras are written at the reference
				// camera's width.
				int imageHeight = camera1.ImageHeight + camera2.ImageHeight;
				Wavelengths = camera1.Wavelengths + ";" + camera2.Wavelengths;
				ImageHeight = imageHeight;
				ImageWidth = frameWidth;
				_referenceCamera = GetReferenceCamera(camera1, camera2, strategy);
				var byteArray = new byte[frameWidth * imageHeight * (int)camera1.DataSize];
				_baseFrame = new PixelLineWithTimestamp(new DataBuffer(ref byteArray));
			}

			public override int ImageWidth { get; }
			public override int ImageHeight { get; }
			public override string Wavelengths { get; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			protected override void MergeFramesAccordingToStrategy(RawFrame f1, RawFrame f2) => f1.CombineIntoFrame(f2, _baseFrame.PixelData.Data, ImageWidth, _strategy);

			private static Camera GetReferenceCamera(Camera camera1, Camera camera2, RawFrame.CombinationStrategy strategy)
			{
				// ScaleDown picks the narrower camera and ScaleUp the wider one. Ties go to
				// camera1.
				if (strategy == RawFrame.CombinationStrategy.ScaleDown)
				{
					return camera1.ImageWidth <= camera2.ImageWidth ? camera1 : camera2;
				}
				return camera1.ImageWidth >= camera2.ImageWidth ? camera1 : camera2;
			}
			
			protected override Camera ReferenceCamera => _referenceCamera;
		}
		
		public class DualCameraSeparateFiles : DualCamera
		{
			public DualCameraSeparateFiles(Camera camera1, Camera camera2, MotorDriver motor = null) : base(camera1, camera2, motor, DualCameraMode.SeparateFiles)
			{
				ImageWidth = Math.Max(camera1.ImageWidth, camera2.ImageWidth);
			}

			public override int ImageWidth { get; }
			public override int ImageHeight { get; }
			public override string Wavelengths => Camera1.Wavelengths;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			protected override void MergeFramesAccordingToStrategy(RawFrame f1, RawFrame f2)
			{
				
			}
		}

		public class CameraFrameQueue
		{
			/// <summary>
			/// Holds filled frames from the camera thread until Take consumes them. CleanUp
			/// completes it.
			/// </summary>
			private readonly BlockingCollection<RawFrame> _concurrentQueue = new BlockingCollection<RawFrame>();
			/// <summary>
			/// Pool of reusable frames, built with capacity 10. Frames come from here in GetFrame
			/// and go back through Take, Return and the rate-matching logic.
			/// </summary>
			private readonly RtConcurrentQueue<RawFrame> _reuseQueue;
			private readonly Camera _camera;
			private readonly Interleave _interleave;
			private readonly ByteOrder _byteOrder;
			private readonly bool _flipPixels;
			private readonly TakeMode _mode;
			/// <summary>
			/// Fractional counter that tracks progress against _factor across Take calls.
			/// </summary>
			private float _value;
			/// <summary>
			/// Frame-rate ratio for Duplicate or Reduce. It keeps its default of zero in Normal
			/// mode.
			/// </summary>
			private readonly float _factor;
			/// <summary>
			/// Frame that Take may hand out again (Duplicate) or has just handed out (Reduce). It
			/// is returned to the pool only when replaced.
			/// </summary>
			private RawFrame _lastFrame;
			
			public CameraFrameQueue(Camera camera, float otherRate, int imageWidth, DualCameraMode mode)
			{
				_camera = camera;
				_interleave = camera.Interleave;
				_byteOrder = camera.ByteOrder;
				_flipPixels = camera.FlipPixels;
				int width = camera.ImageWidth;
				_reuseQueue = new RtConcurrentQueue<RawFrame>(10, () => RawHelper.CreateFrame(camera.DataSize, new BandCount(camera.ImageHeight),
					new LineWidth(width), BandNames.FromCamera(camera), imageWidth));
				_reuseQueue.EnsureAtCapacity();
				
				float rate = camera.FrameRate;
				// Rate matching applies only when the rates differ. In ScaleDown it applies to the
				// camera wider than the limit, and in ScaleUp to the camera narrower than it. All
				// other queues stay Normal.
				if (rate != otherRate)
				{
					if (mode.Equals(DualCameraMode.ScaleDown) && width > imageWidth)
					{
						_mode = TakeMode.Reduce;
						_factor = otherRate / rate;
					}
					else if (mode.Equals(DualCameraMode.ScaleUp) && width < imageWidth)
					{
						_mode = TakeMode.Duplicate;
						_factor = rate / otherRate;
						// Starting at -1 makes the first Take increment _value to 0. The first
						// call therefore fetches a frame without trying to recycle anything.
						_value = -1;
					}
				}
			}

			public enum TakeMode
			{
				Normal,
				Duplicate,
				Reduce
			}

			public void Capture(bool ignoreFrames, int frameCount)
			{
				// The callback runs on the capture thread. It copies each line into a pooled frame
				// and queues it for Take.
				_camera.Capture(l => _concurrentQueue.Add(GetFrame(_reuseQueue, l, _interleave, _byteOrder, _flipPixels)),
					GetFrameCount(frameCount), ignoreFrames);
			}

			/// <summary>
			/// A Reduce queue reads _factor frames per output line, so it asks the camera for more.
			/// The ceiling of _factor is added on top so a final Take does not block. For example,
			/// frameCount 100 with _factor 2 gives 202. In Normal mode _factor is 0, so frameCount
			/// passes through unchanged. -1 (capture until stopped) is passed on in every mode.
			/// </summary>
			private int GetFrameCount(int frameCount)
			{
				if (frameCount == -1)
					return -1;
				float factor = 1;
				if (_mode == TakeMode.Reduce)
					factor = _factor;
				return (int)(frameCount * factor + Math.Ceiling(_factor));
			}

			public void Print(RawFrame frame)
			{
				// Writes a debug line with the camera id, frame number, one sample value and both
				// queue sizes.
				Console.WriteLine($"{_camera.CameraId}: frame: {frame.PixelLine.FrameNumber}, {frame[5, 5]}, queue: {_concurrentQueue.Count}, reuse: {_reuseQueue.Count}");
			}

			public RawFrame Take()
			{
				// Example with rate 100 and other rate 50, so _factor is 2. Call 1 fetches a
				// frame, call 2 returns the same frame, and call 3 recycles it and fetches a new
				// one. Each frame is used twice.
				if (_mode == TakeMode.Duplicate)
				{
					_value++;
					if (_value >= _factor)
					{
						if (_lastFrame != null)
						{
							_reuseQueue.Add(_lastFrame);
						}
						_lastFrame = null;
						_value -= _factor;
					}

					return _lastFrame ??= _concurrentQueue.Take();
				}
				
				if (_mode == TakeMode.Reduce)
				{
					// The frame handed out by the previous Take goes back to the pool here,
					// because Return skipped it.
					if (_lastFrame != null)
					{
						_reuseQueue.Add(_lastFrame);
					}
					// Example with _factor 2. Each call takes two frames and returns the latter,
					// skipping every other camera frame. _value carries any fraction over to the
					// next call.
					while (_value < _factor)
					{
						_lastFrame = _concurrentQueue.Take();
						_value++;
					}
					_value -= _factor;

					return _lastFrame;
				}

				return _concurrentQueue.Take();
			}

			private static RawFrame GetFrame(in RtConcurrentQueue<RawFrame> queue, in PixelLineWithTimestamp line, Interleave interleave, ByteOrder byteOrder, bool flipPixels)
			{
				// Pooled frame, or a new one from the factory when the pool is empty. The line is
				// copied in using the camera's interleave and byte order.
				var frame = queue.DequeueOrCreate();
				frame.CopyFromBuffer(line, interleave, byteOrder);
				if (flipPixels)
					frame.FlipPixels();
				return frame;
			}

			public void Return(RawFrame frame)
			{
				// The frame still held in _lastFrame is not pooled here, because Take may return
				// it again or recycle it itself.
				if (!ReferenceEquals(frame, _lastFrame))
				{
					_reuseQueue.Add(frame);
				}
			}

			public void CleanUp()
			{
				// Clears the pool and completes both collections, so any Take on an empty queue
				// throws.
				_reuseQueue.Clear();
				_reuseQueue.CompleteAdding();
				_concurrentQueue.CompleteAdding();
			}
		}
	}
}
