/*
 * Drives a scanner table that carries several cameras past the sample and times each camera's
 * capture against the motor. Initialize turns the active-device list and the ordered camera ids
 * into sensor sets and id maps. Scan then runs, one after another, each sensor that
 * ShouldActiveSensor picks for the scan mode, and each sensor makes its own table moves. Area
 * cameras use step-and-stare: StepAndStare moves to a position, sets a snapshot flag that
 * IsPositionReached reports, and waits for SignalMovement before the next step. The web cam and
 * line scanners instead sweep continuously from a run-up point, with the profiler armed first for
 * co-alignment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.Util.Extensions;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using static Jallavia.Hardware.Device.Devices.Motors.MotorDriver;
using Jallavia.Hardware.Device.Util;
using NLog;

namespace Jallavia.Hardware.ZalneTia;

public class ZalneTiaCoreScannerTableMotor : ZalneTiaStepperTableMotor
{
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

	private enum Sensor {
		Sony, LWIR, MWIR, SWIR, VNIR, Profile, IDS, RgbUsb
	}

	/// <summary>
	/// Sensors named in activeDevices, minus any whose camera id is negative; a sensor outside this
	/// set never runs.
	/// </summary>
	private readonly HashSet<Sensor> _activeSensors = new ();
	/// <summary>
	/// Sensor to camera id as given in cameraIdsInOrder, including the negative ids of unconnected
	/// cameras.
	/// </summary>
	private readonly Dictionary<Sensor, int> _sensorToId = new();
	
	private float _rgbLocation;
	private float _lwirLocation;
	private float _mwirLocation;
	private float _lineScannersLocation;
	private int _lwirMoveBetweenCapture;
	private int _mwirMoveBetweenCapture;
	private int _sonyMoveBetweenCapture;
	private ZalneTiaLineProfiler? _zalneTiaLineProfiler;
	private bool _disableHoming;
	private bool _disableCoalignment;
	private const bool _webCamAsLineScanner = true;
	/// <summary>
	/// Reverse of _sensorToId over connected cameras only; IsPositionReached uses it to find the
	/// sensor of the calling camera, and an id missing here throws KeyNotFoundException.
	/// </summary>
	private Dictionary<int, Sensor> _idToSensorType = new ();
	/// <summary>
	/// True while the table stands still at a step-and-stare position; cleared by SignalMovement
	/// and at the start of StepAndStare.
	/// </summary>
	private volatile bool _isInSnapShotPosition;
	/// <summary>
	/// Set by SignalMovement to let StepAndStare take its next step; reset before each step move.
	/// </summary>
	private readonly ManualResetEventSlim RequestMovement = new (false);

	public override string GetName()
	{
		return "ZalneTia Core Scanner Table";
	}

	public override void Initialize(CommandArgs arguments)
	{
		_rgbLocation = arguments.GetValueInt("rgbLocation", 0);
		_sonyMoveBetweenCapture = arguments.GetValueInt("rgbLength", 400);
		_lwirLocation = arguments.GetValueInt("lwirLocation", 0);
		_lwirMoveBetweenCapture = arguments.GetValueInt("lwirLength", 30);
		_mwirLocation = arguments.GetValueInt("mwirLocation", 0);
		_mwirMoveBetweenCapture = arguments.GetValueInt("mwirLength", 30);
		_lineScannersLocation = arguments.GetValueInt("lineScannersLocation", 0);
		_disableHoming = arguments.GetValueBool("isHomingDisabled", false);
		_disableCoalignment = arguments.GetValueBool("isCoalignDisabled", false);
		// activeDevices is a semicolon list of Sensor names, such as "Sony;LWIR;Profile";
		// Enum.Parse is case-sensitive and throws on an unknown name.
		var activeDevices = arguments.GetValue("activeDevices");
		_activeSensors.Clear();
		if (!string.IsNullOrEmpty(activeDevices))
		{
			foreach (var d in activeDevices.Split(';'))
			{
				_activeSensors.Add(Enum.Parse<Sensor>(d));
			}
		}
		
		if (_activeSensors.Contains(Sensor.Profile))
		{
			// The profiler exists only when Profile is active, and each Initialize configures it
			// with a new temporary directory.
			_zalneTiaLineProfiler = new ZalneTiaLineProfiler(ZalneTiaHelper.GetFolderOrDefault(arguments));
			var di= Directory.CreateTempSubdirectory("lineprofiler");
			_zalneTiaLineProfiler.Configure(di.FullName);
		}
		
		// Ids pair by position with the fixed list below: "3;-1;0" gives IDS=3, RgbUsb=-1 (removed
		// from the active sensors) and Sony=0. More than seven ids would index past the list and
		// throw.
		string[] ids = arguments.GetValue("cameraIdsInOrder").Split(';');
		List<Sensor> sensors = [Sensor.IDS, Sensor.RgbUsb, Sensor.Sony, Sensor.LWIR, Sensor.MWIR, Sensor.VNIR, Sensor.SWIR];
		for (var i = 0; i < ids.Length; i++)
		{
			var sensor = sensors[i];
			_sensorToId[sensor] = int.Parse(ids[i]);
			if (_sensorToId[sensor] < 0)
			{
				Logger.Warn($"Camera {sensor} is not connected - removing from active sensors");
				_activeSensors.Remove(sensor);
			}
		}
		
		// Duplicate non-negative ids would make ToDictionary throw.
		_idToSensorType = _sensorToId
			.Where(kv => kv.Value >= 0)
			.ToDictionary(kv => kv.Value, kv => kv.Key);
		
		Logger.Debug(string.Join(",", _sensorToId.Select(kv => $"{kv.Key}: {kv.Value}")));
		
		base.Initialize(arguments);
	}

    /// <summary>
    /// Clearing the flag makes IsPositionReached false for step-and-stare cameras until
    /// StepAndStare finishes its next move.
    /// </summary>
    public override void SignalMovement()
    {
        Logger.Trace("Movement requested");
        _isInSnapShotPosition = false;
        RequestMovement.Set();
    }

    /// <summary>
    /// Step-and-stare cameras count as in position while the snapshot flag is set. The web cam,
    /// VNIR and SWIR count as in position once their ignored-frame count passes a fixed threshold
    /// for each sensor; the web cam, for example, passes at its eleventh ignored frame.
    /// </summary>
    public override bool IsPositionReached(Camera camera, float startPosition)
	{
		var cameraId = camera.CameraId;
		return _idToSensorType[cameraId] switch {
			Sensor.Sony or Sensor.LWIR or Sensor.MWIR or Sensor.IDS => _isInSnapShotPosition,
			Sensor.RgbUsb => camera.GetIgnoredFramesCount() > 10,
			Sensor.VNIR => camera.GetIgnoredFramesCount() >= 1000,
			Sensor.SWIR => camera.GetIgnoredFramesCount() >= 500,
			_ => base.IsPositionReached(camera, startPosition)
		};
	}

	public override Time DefaultScanTimeOut => new Time.Minutes(10);

    /// <summary>
    /// Runs the selected sensors in a fixed order: IDS, web cam, Sony, LWIR, MWIR, then SWIR and
    /// VNIR together, with each moving the table itself. It then parks the table at 0. It returns a
    /// JSON object of the collected file paths, keyed scFilePath1, scFilePath2 and
    /// profilerFilePath, or an empty string when none was collected.
    /// </summary>
    public override string Scan(ScanDto scanDto)
    {
    	(string scanMode, 
    		float location, 
    		float length, 
    		float speed, 
    		float movementSpeed, 
    		float moveBetweenCapture, 
    		Action onScanningStarted,
    		Action onCameraComplete, 
    		Time timeout, 
    		Func<StartCameraArguments, ManualResetEventSlim> startSpecificCameraByCameraId, 
    		Func<int?, ICamera> camera, 
    		IBreezeProgress breezeProgress, 
    		int [] frameCounts,
    		int cameraCountExpexted) = scanDto;
    	
		State = ScanState.Scanning;

		Dictionary<string, string> filePaths = new();
		if (ShouldActiveSensor(Sensor.IDS, scanMode, cameraCountExpexted))
		{
			// IDS shares the RGB location and the Sony step length; the last argument is the image
			// height per step that sets the requested frame count.
			StepAndStare(Sensor.IDS, length, startSpecificCameraByCameraId, movementSpeed, timeout, _rgbLocation, _sonyMoveBetweenCapture, 1216);
		}
		if (ShouldActiveSensor(Sensor.RgbUsb, scanMode, cameraCountExpexted))
		{
			ActivateWebCam(speed, scanMode, location, length, movementSpeed, timeout, startSpecificCameraByCameraId, frameCounts, onScanningStarted);
		}
		if (ShouldActiveSensor(Sensor.Sony, scanMode, cameraCountExpexted))
		{
			StepAndStare(Sensor.Sony, length, startSpecificCameraByCameraId, movementSpeed, timeout, _rgbLocation, _sonyMoveBetweenCapture, 6336);
		}
		if (ShouldActiveSensor(Sensor.LWIR, scanMode, cameraCountExpexted))
		{
			// In a reflectivity mode, the Telops camera images its reference target at the sensor
			// location instead of stepping.
			var referenceTarget = GetReferenceTarget(scanMode);
			if (referenceTarget != null)
			{
				// Hacky scan for telops cameras.
				Move(_lwirLocation, MotorDriveMode.GoTo, Direction, movementSpeed, Time.FifteenSeconds);
				var scFilePath = ((ZalneTiaTelopsCamera) camera(_sensorToId[Sensor.LWIR])).SetReference(referenceTarget.Value, breezeProgress.Token);
				filePaths["scFilePath1"] = scFilePath;
			}
			else
			{
				StepAndStare(Sensor.LWIR, length, startSpecificCameraByCameraId, movementSpeed, timeout, _lwirLocation, _lwirMoveBetweenCapture);
			}
		}
		if (ShouldActiveSensor(Sensor.MWIR, scanMode, cameraCountExpexted))
		{
			var referenceTarget = GetReferenceTarget(scanMode);
			if (referenceTarget != null)
			{
				// Hacky scan for telops cameras.
				Move(_mwirLocation, MotorDriveMode.GoTo, Direction, movementSpeed, Time.FifteenSeconds);
				var scFilePath = ((ZalneTiaTelopsCamera) camera(_sensorToId[Sensor.MWIR])).SetReference(referenceTarget.Value, breezeProgress.Token);
				filePaths["scFilePath2"] = scFilePath;
			}
			else
			{
				StepAndStare(Sensor.MWIR, length, startSpecificCameraByCameraId, movementSpeed, timeout, _mwirLocation, _mwirMoveBetweenCapture);
			}
		}
		Task<ZalneTiaLineProfiler.ProfilerData?> profilerTask = null!;
		if (ShouldActiveSensor(Sensor.SWIR, scanMode, cameraCountExpexted) || ShouldActiveSensor(Sensor.VNIR, scanMode, cameraCountExpexted))
		{
			profilerTask = ActivateLineScanners(scanDto);
		}

		// profilerTask is only assigned when SWIR or VNIR ran; with both skipped, co-alignment is
		// skipped too.
		if (!_disableCoalignment && _activeSensors.Contains(Sensor.Profile) && profilerTask != null)
		{
			// Wait throws OperationCanceledException if the progress token is cancelled first.
			profilerTask.Wait(breezeProgress.Token);
			var profilerData = profilerTask.Result;
			filePaths["profilerFilePath"] = profilerData!.FilePath;

			PostProcessing(profilerData);
		}
		else
		{
			Logger.Debug("Skipping co-alignment");
		}

		onCameraComplete();

		// Returns to 0 moving backward; skipped when the table is already at or below 0.
		if (Position > 0f)
		{
			Move(0f, MotorDriveMode.GoTo, MotorDirection.Backward, movementSpeed, Time.FifteenSeconds);
		}

		if (filePaths.Count == 0)
		{
			return string.Empty;
		}
		return JsonSerializer.Serialize(filePaths);
    }

    /// <summary>
    /// Sweeps the line scanners over the sample in one continuous pass. The profiler is armed
    /// first, then a run-up move at movement speed goes to startMoveTo, the cameras are started,
    /// and a move at scan speed in the inverse direction goes to endMoveTo. The profiler task is
    /// returned without waiting for it.
    /// </summary>
    private Task<ZalneTiaLineProfiler.ProfilerData?> ActivateLineScanners(ScanDto scanDto)
    {
	    (
				var scanMode, 
				var location, 
				var length, 
				var speed, 
				var movementSpeed, 
				var moveBetweenCapture, 
				var onScanningStarted,
				var onCameraComplete, 
				var timeout, 
				var startSpecificCameraByCameraId, 
				var camera, 
				var breezeProgress, 
				var frameCounts,
				var cameraCountExpexted) = scanDto;
				(float startMoveLength, float endMoveLength) = CalcDistance(speed);
			// A white reference is swept from the fixed line-scanner location, not the requested
			// one.
			var startLocation = scanMode == "WhiteReference" ? _lineScannersLocation : location;

			// Ensure that the distance to move is at least MinLength
			var startMoveTo = Math.Max(MinLength, startLocation + startMoveLength);
			// Example: start 500, length 200 and CalcDistance lengths 20 and 30 give startMoveTo
			// 520 (when MinLength is lower) and endMoveTo 270, so the scan-speed move travels 250.
			var endMoveTo = startLocation - length - endMoveLength;
			var cameraToken = new CancellationTokenSource();
			Task<ZalneTiaLineProfiler.ProfilerData?>? task = null;
			try
			{
				if (ShouldActiveSensor(Sensor.Profile, scanMode, cameraCountExpexted))
				{
					using var startedEvent = new ManualResetEventSlim();
					task = _zalneTiaLineProfiler.CaptureOnTriggerAsync(cameraToken.Token, startedEvent);

					// Waits up to 10 seconds for the profiler to report that it started; on
					// timeout the sweep goes ahead anyway, while cancelling the progress token
					// throws.
					if (!startedEvent.Wait(TimeSpan.FromSeconds(10), breezeProgress.Token))
					{
						Logger.Warn("Failed to collected singal start from profiler");
					}
				}

				// The run-up move goes in Direction unless the table is already past startMoveTo,
				// in which case it goes the inverse way.
				var speedDirection = Direction;
				if (Position > startMoveTo)
				{
					speedDirection = Direction.Inverse();
				}

				Move(startMoveTo, MotorDriveMode.GoTo, speedDirection, movementSpeed, timeout);

				var cameras = new List<ManualResetEventSlim>();
				if (ShouldActiveSensor(Sensor.SWIR, scanMode, cameraCountExpexted))
				{
					var cameraId = _sensorToId[Sensor.SWIR];
					var swirCamera = startSpecificCameraByCameraId(new StartCameraArguments(cameraId, frameCounts.GetElementOrZero(cameraId)));
					cameras.Add(swirCamera);
				}

				if (ShouldActiveSensor(Sensor.VNIR, scanMode, cameraCountExpexted))
				{
					var cameraId = _sensorToId[Sensor.VNIR];
					var vnirCamera = startSpecificCameraByCameraId(new StartCameraArguments(cameraId, frameCounts.GetElementOrZero(cameraId)));
					cameras.Add(vnirCamera);
				}

				// Only a white reference notifies the caller that scanning has started, and only
				// after the cameras are started.
				if (scanMode == "WhiteReference")
				{
					onScanningStarted();
				}

				Move(endMoveTo, MotorDriveMode.GoTo, Direction.Inverse(), speed, timeout);
				// Returns once every started camera signals or the progress token is cancelled.
				foreach (var mre in cameras)
				{
					WaitHandle.WaitAny(new[] { mre.WaitHandle, breezeProgress.Token.WaitHandle });
				}
				
				return task;
			}
			finally
			{
				// Stops profiler capture after the sweep, or when a move fails; the task is returned
				// to be awaited by the caller.
				cameraToken.Cancel();
				cameraToken?.Dispose();
			}
    }

    /// <summary>
    /// Maps the four reflectivity modes to Telops reference targets. Null marks any other mode,
    /// which both Scan and ShouldActiveSensor test.
    /// </summary>
    private static ZalneTiaTelopsCamera.ReferenceTarget? GetReferenceTarget(string mode)
	{
		return mode switch
		{
			"Reflectivity1" => ZalneTiaTelopsCamera.ReferenceTarget.High1,
			"Reflectivity2" => ZalneTiaTelopsCamera.ReferenceTarget.High2,
			"Reflectivity3" => ZalneTiaTelopsCamera.ReferenceTarget.Low1,
			"Reflectivity4" => ZalneTiaTelopsCamera.ReferenceTarget.Low2,
			_ => null
		};
	}
	
	/// <summary>
	/// A sensor runs when it is active and connected and the scan mode is one it serves: the
	/// reflectivity modes measure the Telops reference targets (LWIR, MWIR), a white reference runs
	/// the sensors that sweep the target at the line-scanner location (web cam, line scanners and the
	/// profiler armed with them), and any other mode runs every active sensor. The cameras come from
	/// cameraIdsInOrder, so the number of cameras the scan expects does not change the choice.
	/// </summary>
	private bool ShouldActiveSensor(Sensor sensor, string scanMode, int cameraCountExpected)
	{
		if (!_activeSensors.Contains(sensor))
		{
			return false;
		}

		if (GetReferenceTarget(scanMode) != null)
		{
			return sensor is Sensor.LWIR or Sensor.MWIR;
		}

		return scanMode != "WhiteReference" || sensor is Sensor.RgbUsb or Sensor.SWIR or Sensor.VNIR or Sensor.Profile;
	}

	/// <summary>
	/// The external shutter state last set through SetMotorProperty; GetMotorProperty reads it back.
	/// </summary>
	public bool ExternalShutterOpen { get; private set; } = true;

	/// <summary>
	/// Only logs and records the state; no hardware is driven here.
	/// </summary>
	public void ToggleExternalShutter(bool open)
	{
		Logger.Info($"External shutter {(open ? "opened" : "closed")}");
		ExternalShutterOpen = open;
	}

	/// <summary>
	/// Uses the same run-up and sweep geometry as ActivateLineScanners, but the run-up always moves
	/// in Direction and no profiler is armed. After the sweep it waits at most 10 seconds for the
	/// web cam and continues whether or not the camera finished.
	/// </summary>
	private void ActivateWebCam(float speed, string mode, float startLocationFromOptions, float length, float movementSpeed, Time timeout, Func<StartCameraArguments, ManualResetEventSlim> startSpecificCameraByCameraId,
		int [] frameCounts, Action onScanStarted)
	{
		(float startMoveLength, float endMoveLength) = CalcDistance(speed);
		var startLocation = mode == "WhiteReference" ? _lineScannersLocation : startLocationFromOptions;

		// Ensure that the distance to move is at least MinLength
		var startMoveTo = Math.Max(MinLength, startLocation + startMoveLength);
		var endMoveTo = startLocation - length - endMoveLength;

		Move(startMoveTo, MotorDriveMode.GoTo, Direction, movementSpeed, timeout);

		var cameraId = _sensorToId[Sensor.RgbUsb];
		var rgbCamera =
			startSpecificCameraByCameraId(new StartCameraArguments(cameraId, frameCounts.GetElementOrZero(cameraId)));
		if (mode == "WhiteReference")
		{
			onScanStarted();
		}

		Move(endMoveTo, MotorDriveMode.GoTo, Direction.Inverse(), speed, timeout);

		rgbCamera.Wait(TimeSpan.FromSeconds(10));
	}

	/// <summary>
	/// Each step moves to startLocation + step index × step length and holds there until
	/// SignalMovement or 30 seconds pass. Example: length 1000 and step 400 give ceil(2.5) = 3
	/// steps, at startLocation, +400 and +800; with image height 1216 the camera is asked for 3648
	/// frames.
	/// </summary>
	private void StepAndStare(Sensor sensor, float length, Func<StartCameraArguments, ManualResetEventSlim> startSpecificCameraByCameraId, float movementSpeed, Time movementTimeout, float startLocation, float stepLenght, int imageHeight = 256)
	{
		var cameraId = _sensorToId[sensor];
		var stepCount = (int) Math.Ceiling(length / stepLenght);
		Logger.Debug("Activating " + sensor + " with " + stepCount + " steps");
		var frameCounts = imageHeight*stepCount;
		_isInSnapShotPosition = false;
		var camera = startSpecificCameraByCameraId(new StartCameraArguments(cameraId, frameCounts));
		var c = 0;
		// Wait(1) polls the camera's done event, so the loop also ends early once the camera has
		// all its frames.
		while (!camera.Wait(1) && c < stepCount)
		{
			RequestMovement.Reset();
			Move(startLocation + (stepLenght * c++), MotorDriveMode.GoTo, Direction, movementSpeed, movementTimeout);
			_isInSnapShotPosition = true;
			// Without a SignalMovement within 30 seconds, the remaining steps are abandoned.
			if (!RequestMovement.Wait(TimeSpan.FromSeconds(30)))
			{
				Logger.Warn("Failed to recivece clearence to move - exit camera loop: " + sensor);
				break;
			}
		}

		// Left set so that IsPositionReached keeps reporting the last position while the camera
		// finishes during the final wait of up to 10 seconds.
		_isInSnapShotPosition = true;
		camera.Wait(TimeSpan.FromSeconds(10));
	}

	/// <summary>
	/// Homing requests are dropped when isHomingDisabled was set; every other move, including those
	/// made inside this class, goes to the base driver.
	/// </summary>
	public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
	{
		if (_disableHoming && driveMode == MotorDriveMode.Homing)
		{
			Logger.Debug("Skipping homing");
			return;
		}
		
		base.Move(location, driveMode, direction, speed, timeout);
	}

	private void PostProcessing(ZalneTiaLineProfiler.ProfilerData profilerData)
	{
		Logger.Info("Post processing co-alignment");
	}
	
}
