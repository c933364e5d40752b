/*
 * Runs one scan of the core scanner table. It parks the table at a fixed position for the RGB
 * camera, then steps it in equal increments past the LWIR and MWIR cameras and captures at each
 * stop. Last, it sweeps the table through the line scanners while an optional height profiler
 * records in the background. Initialize must run first, because it reads the positions, step
 * lengths, active sensors and sensor-to-camera-ID map that Scan uses. During the sweep,
 * IsPositionReached reads the _togglePushBroom flag. The Move override can suppress homing, and
 * co-alignment post-processing runs only when profiler data was captured.
 */
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using static Jallavia.Hardware.Device.Devices.Motors.MotorDriver;
using Jallavia.Hardware.Device.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jallavia.Hardware.ZalneTia;

// ReSharper disable once InconsistentNaming
public class ZalneTiaCoreScannerTableMotor : ZalneTiaStepperTableMotor
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The names in the activeDevices argument must match these names exactly, because Initialize
    /// parses them with Enum.Parse.
    /// </summary>
    private enum Sensor {
        Sony,
        LWIR,
        MWIR,
        SWIR,
        VNIR,
        Profile
    }
    
    private readonly HashSet<Sensor> _activeSensors = [];
    /// <summary>
    /// Initialize fills this map, and Scan looks up each active sensor in it, so an active sensor
    /// with no ID throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Sensor, int> _cameraToId = [];
    
    private float _rgbLocation;
    private float _lwirLocation;
    private float _mwirLocation;
    private float _lineScannersLocation;
    private int _lwirMoveBetweenCapture;
    private int _mwirMoveBetweenCapture;
    private ZalneTiaLineProfiler _zalneTiaLineProfiler;

    /// <summary>
    /// Set to true when the line-scanner sweep is prepared and cleared after it; IsPositionReached
    /// reads it for IDs 3 to 5.
    /// </summary>
    private bool _togglePushBroom;

    private bool _disableHoming;
    private bool _disableCoalignment;
    
    public override string GetName()
    {
        return "ZalneTia Core Scanner Table";
    }

    public override void Initialize(Device.CommandArgs arguments)
    {
        _rgbLocation = arguments.GetValueInt("rgbLocation");
        _lwirLocation = arguments.GetValueInt("lwirLocation");
        _lwirMoveBetweenCapture = arguments.GetValueInt("lwirLength", 30);
        _mwirLocation = arguments.GetValueInt("mwirLocation");
        _mwirMoveBetweenCapture = arguments.GetValueInt("mwirLength", 30);
        _lineScannersLocation = arguments.GetValueInt("lineScannersLocation");
        _disableHoming = arguments.GetValueBool("isHomingDisabled", false);
        _disableCoalignment = arguments.GetValueBool("isCoalignDisabled", false);

        _zalneTiaLineProfiler = new ZalneTiaLineProfiler(ZalneTiaHelper.GetFolderOrDefault(arguments));
        // Every Initialize call creates a new, uniquely named folder under the system temp
        // directory, and the profiler's capture files go there.
        var tempDirectory = Directory.CreateTempSubdirectory("lineprofiler");
        _zalneTiaLineProfiler.Configure(tempDirectory.FullName);
        
        var activeDeviceRaw = arguments.GetValue("activeDevices");
        _activeSensors.Clear();
        if (!string.IsNullOrEmpty(activeDeviceRaw))
        {
            // For example, "Sony;SWIR;Profile" turns on the RGB capture, the line-scanner sweep
            // and profiling; an unknown or differently cased name throws ArgumentException.
            foreach (var device in activeDeviceRaw.Split(';'))
            {
                _activeSensors.Add(Enum.Parse<Sensor>(device));
            }
        }

        var cameraIds = arguments.GetValue("cameraIdsInOrder").Split(';');
        // IDs are assigned by position, so the fourth ID goes to VNIR; a shorter list leaves the
        // later sensors unmapped.
        var camerasInOrder = new[] {Sensor.Sony, Sensor.LWIR, Sensor.MWIR, Sensor.VNIR, Sensor.SWIR};
        for (var i = 0; i < cameraIds.Length; i++)
        {
            _cameraToId[camerasInOrder[i]] = int.Parse(cameraIds[i]);
        }
        Logger.Debug(string.Join(",", _cameraToId.Select(kv => $"{kv.Key}: {kv.Value}")));

        base.Initialize(arguments);
    }

    public override bool IsPositionReached(Camera camera, float startPosition)
    {
        // IDs 0 to 2 always count as reached. IDs 3 to 5 count only while the sweep flag is set
        // and the table is at or below the line-scanner location. Any other ID defers to the base
        // check.
        return camera.CameraId switch
        {
            0 or 1 or 2 => true,
            3 or 4 or 5 => _togglePushBroom && Position <= _lineScannersLocation,
            _ => base.IsPositionReached(camera, startPosition)
        };
    }

    public override Time DefaultScanTimeOut => new Time.Minutes(10);

    public override void Scan(ScanDto scanDto)
    {
        var (_, _, value, scanPerformanceSpeed, motorSpeed, _, beforeScan, afterScan, scanTimeout, startCamera, signalProgress, exposure) = scanDto;

        // RGB
        {
            if (_activeSensors.Contains(Sensor.Sony))
            {
                var cameraId = _cameraToId[Sensor.Sony];
                Logger.Debug("Activating RGB");
                var exposureTimeInMilliSeconds = exposure[cameraId]; 
                Move(_rgbLocation, MotorDriveMode.MoveTo, Direction, motorSpeed, scanTimeout);
                startCamera(new StartCameraArguments(cameraId, exposureTimeInMilliSeconds, false)).AwaitOrThrow(new Time.Seconds(10));
            }
        }

        // LWIR
        {
            if (_activeSensors.Contains(Sensor.LWIR))
            {
                var cameraId = _cameraToId[Sensor.LWIR];
                // The number of stops is the scan distance divided by the step length, rounded up;
                // a value of 90 with a step of 30 gives 3 stops, at lwirLocation, +30 and +60.
                var numberOfSteps = (int)Math.Ceiling((double)(value / _lwirMoveBetweenCapture));
                Logger.Debug("Activating LWIR");
                var exposureTimeInMilliSeconds = 256;
                for (var i = 0; i < numberOfSteps; i++)
                {
                    Move(_lwirLocation + (_lwirMoveBetweenCapture * i), MotorDriveMode.MoveTo, Direction, motorSpeed, scanTimeout);
                    // The boolean is true for every stop except the last, so 3 stops pass true,
                    // true, false.
                    startCamera(new StartCameraArguments(cameraId, exposureTimeInMilliSeconds, i + 1 != numberOfSteps)).AwaitOrThrow(new Time.Seconds(30)); 
                }
            }
        }

        // MWIR
        {
            if (_activeSensors.Contains(Sensor.MWIR))
            {
                var cameraId = _cameraToId[Sensor.MWIR];
                var numberOfSteps = (int)Math.Ceiling((double)(value / _mwirMoveBetweenCapture));
                var exposureTimeInMilliSeconds = 256;
                Logger.Debug("Activating MWIR");
                for (var i = 0; i < numberOfSteps; i++)
                {
                    Move(_mwirLocation + (_mwirMoveBetweenCapture * i), MotorDriveMode.MoveTo, Direction, motorSpeed, scanTimeout);
                    startCamera(new StartCameraArguments(cameraId, exposureTimeInMilliSeconds, i + 1 != numberOfSteps)).AwaitOrThrow(new Time.Seconds(30)); 
                }
            }
        }
        
        // Line Scanners
        Task<ZalneTiaLineProfiler.ProfilerData>? lineProfilerTask = null;
        if (_activeSensors.Contains(Sensor.SWIR) || _activeSensors.Contains(Sensor.VNIR))
        {
            // For example, with a line-scanner location of 500, a distanceToScan of 50, a value of
            // 200, an overshoot of 20 and a MinLength of 0, the sweep starts at 550 and ends at
            // 280, so it passes the scanners with margin on both sides.
            var (distanceToScan, overshootInverseDirection) = CalcDistance(scanPerformanceSpeed);
            var startLocation = Math.Max(MinLength, _lineScannersLocation + distanceToScan);
            var endLocation = _lineScannersLocation - value - overshootInverseDirection;
            _togglePushBroom = true;
            using var cts = new CancellationTokenSource();
            if (_activeSensors.Contains(Sensor.Profile))
            {
                var started = new ManualResetEventSlim();
                // The profiler loop starts before the table moves, so it is already recording when
                // the sweep begins; without a start signal within 10 seconds, the scan goes on
                // after a warning.
                lineProfilerTask = _zalneTiaLineProfiler.CaptureOnTriggerAsync(cts.Token, started);
                if (!started.Wait(TimeSpan.FromSeconds(10)))
                {
                    Logger.Warn("Failed to collected singal start from profiler"); 
                }
            }

            var direction = Direction;
            // A table that is already past the start location approaches it in the inverse
            // direction.
            if (Position > startLocation)
            {
                direction = Direction.Inverse();
            }
            
            try
            {
                Move(startLocation, MotorDriveMode.MoveTo, direction, motorSpeed, scanTimeout);
                beforeScan();
            
                // The sweep runs in the inverse direction at the scan speed, not the motor speed,
                // and starts after beforeScan has been called at the start location.
                Move(endLocation, MotorDriveMode.MoveTo, Direction.Inverse(), scanPerformanceSpeed, scanTimeout);
            }
            catch
            {
                // On failure the flag is cleared before the exception is rethrown, so afterScan is
                // not called.
                _togglePushBroom = false;
                throw;
            }
            finally
            {
                // Stops the profiler loop once the sweep ends or fails; the task then closes its
                // file and returns the frame count.
                cts.Cancel();
            }
        }

        // post-processing
        if (!_disableCoalignment && _activeSensors.Contains(Sensor.Profile) && lineProfilerTask != null)
        {
            // Blocks until the profiler task returns its file path and frame count; cancelling the
            // progress token throws OperationCanceledException.
            lineProfilerTask.Wait(signalProgress.Token);
            var result = lineProfilerTask.Result;
            PostProcessing(result);
        }
        else
        {
            Logger.Debug("Skipping co-alignment");
        }
            
        _togglePushBroom = false;
        afterScan();
    }

    /// <summary>
    /// Scan with reference plates
    /// </summary>
    /// <param name="lwirCamera">The LWIR camera</param>
    /// <param name="mwirCamera">The MWIR camera</param>
    /// <param name="movementSpeed">The speed to move between plates</param>
    /// <param name="target">The reference target</param>
    public void ScanReferencePlates(ZalneTiaTelopsCamera lwirCamera, ZalneTiaTelopsCamera mwirCamera, int movementSpeed, ZalneTiaTelopsCamera.ReferenceTarget target)
    {
        // Moves to MWIR first and then to LWIR, allowing 15 seconds per move, and sets each
        // camera's reference once the table is in place.
        Move(_mwirLocation, MotorDriveMode.MoveTo, Direction, movementSpeed, Time.FifteenSeconds);
        mwirCamera.SetReference(target);

        Move(_lwirLocation, MotorDriveMode.MoveTo, Direction, movementSpeed, Time.FifteenSeconds);
        lwirCamera.SetReference(target);
    }

    public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
    {
        // Only Home moves are skipped; every other drive mode goes through to the base
        // implementation.
        if (_disableHoming && driveMode == MotorDriveMode.Home)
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
