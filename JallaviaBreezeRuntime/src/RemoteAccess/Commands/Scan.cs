/*
 * Runs a motor scan from remote arguments and blocks until it ends, returning the motor's status
 * text. It reads the motor, path, speeds and frame counts, and takes its camera list from the
 * comma-separated CameraIds or else from the single CameraId. Mode then decides what the
 * scan-started callback does. White-reference mode releases ignored frames. Event mode sends an
 * event and waits for it to be acknowledged. Reflectivity modes do nothing. Any other mode starts
 * prediction on the workflow camera. The motor then runs the blocking Demo or Scan. Afterwards the
 * code waits on the shared capture-finished event, rethrows any error from the background
 * white-reference task, and unbinds the motor from the camera in every case.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.Workflows;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

public class Scan : CommandDelayedResult
{
    public override CommandResult Execute(CommandArgs args, Runtime runtime)
    {
        var motorId = args.GetValueOrThrowException("MotorId");
        var motor = runtime.GetInitializedMotor(motorId);
        runtime.AssertLicense();
        // The lookup above throws for an unknown motor ID before the license is asserted; this
        // null check is left for a lookup that returns null.
        if (motor is null)
        {
            throw new CodedException($"Could not find loaded motor with ID {motorId}");
        }

        // The state starts as LoadImageSetting. The scan-start and end callbacks below move it to
        // Scanning and then Returning. In the early white-reference return the motor never moves,
        // so it stays in this state.
        motor.State = MotorDriver.ScanState.LoadImageSetting;
        float startLocation = args.GetValueOrThrowException<float>("StartLocation");
        var pathLength = new LengthMillimeter(args.GetValueOrThrowException<float>("Length"));
        var speed = new Speed(args.GetValueOrThrowException<float>("Speed"));
        var movementSpeed = args.GetValueOrThrowException<float>("MovementSpeed");
        var maxSpeed = args.GetValueOrThrowException<float>("MaxSpeed");
        // Frame counts are kept per camera. A non-positive first entry means there is no finite
        // wait after the scan.
        var frameCounts = FrameCount.Parse(args);
        string mode = args.GetValue("Mode", "");
        var disableWaits = args.GetValue<bool>("DisableWaits", false);

        // The camera list defaults to one camera from CameraId, or 0 if that is missing. A
        // non-empty CameraIds replaces it, so "2,5" gives [2, 5]. An empty entry such as "2,,5"
        // makes int.Parse throw.
        IReadOnlyList<int> cameraIds = [args.GetValueInt("CameraId", 0)];
        string cameraIdsArg = args.GetValue("CameraIds", null);
        if (cameraIdsArg is not null and { Length: > 0 })
        {
            cameraIds = cameraIdsArg.Split(',').Select(int.Parse).ToImmutableList();
        }

        // The first ID picks the camera for lookup and for the white reference. In normal mode the
        // camera is later replaced by the workflow camera.
        int firstCameraId = cameraIds[0];

        var camera = runtime.GetCamera(firstCameraId);
        // The lambdas capture these locals. The event stays null in Event and Reflectivity modes,
        // so the wait after the scan is skipped there. The error is written by the background task
        // and read after the scan.
        ManualResetEventSlim? waitCaptureFinished = null;
        Exception? whiteReferenceError = null;
        // This is cleared only in white-reference mode. In that mode, reaching the end of the path
        // does not release the wait; only the background task's finally block does.
        bool setFinishedWhenReachedEnd = true;

        Action onScanStarted;
        if (mode == "WhiteReference")
        {
            // With no reference to take, the camera is notified and an empty result comes back
            // without moving the motor.
            if (!camera.HasReference)
            {
                Logger.Debug("Camera does not have reference");
                camera.OnWhiteReferenceTaken();
                return new CommandResult();
            }

            waitCaptureFinished = new ManualResetEventSlim();
            // Only one frame count is used: the camera's override, or else the measurement
            // settings' WhiteReferenceFrames. If both are null, .Value throws.
            frameCounts = [camera.WhiteReferenceFrameCountOverride ?? runtime.ReferenceHandler.MeasurementSettings.WhiteReferenceFrames!.Value];
            setFinishedWhenReachedEnd = false;
            // The finally block sets the event even when TakeWhiteReference fails, so the wait
            // below cannot hang on an error. The stored exception is rethrown after the scan.
            Task.Run(() =>
            {
                try
                {
                    runtime.TakeWhiteReference(new TakeWhiteReferenceCommand
                    {
                        CameraId = firstCameraId,
                        Action = "TakeIgnoreFrames"
                    }, args.ProgressManager);
                }
                catch (Exception e)
                {
                    whiteReferenceError = e;
                }
                finally
                {
                    waitCaptureFinished.Set();
                }
            });
            // This blocks until the camera is ignoring frames, before the motor moves. The
            // scan-start callback then stops ignoring, so counted frames begin when the scan
            // starts.
            camera.WaitUntilIgnoredFrames();
            onScanStarted = () =>
            {
                Logger.Debug("Scan white reference started received");
                camera.StopIgnoringFrames();
            };
        }
        else if (mode == "Event")
        {
            onScanStarted = () =>
            {
                // The reset comes before sending so that an earlier Set cannot satisfy this wait.
                // The bool returned by Wait is not checked, so after ten seconds the scan goes on
                // anyway.
                runtime.CaptureStartedEvent.Reset();
                runtime.SendEvent("OnScanStarted", "InitializationEvent", 6001, true);
                runtime.CaptureStartedEvent.Wait(Time.TenSeconds.TimeSpan, args.ProgressManager.Token);
            };
        }
        else if (mode.StartsWith("Reflectivity"))
        {
            onScanStarted = () => { };
        }
        else // Normal scan
        {
            // Check if workflow is loaded
            if (runtime.WorkflowInfo == null)
            {
                throw new CodedException(CodedMessage.WorkflowNotLoaded);
            }

            // Normal scans use the workflow's camera, not the one looked up from the first camera
            // ID.
            camera = runtime.WorkflowInfo.Camera;

            if (camera is MultiCamera mc)
            {
                Speed recordingSpeed = mc.GetRecordingSpeed();
                // Frames are rescaled when the speeds differ by more than 0.1. Requested speed 20
                // with recording speed 10 gives a factor of 2, so [100, -1] becomes [200, -1];
                // non-positive counts are left as they are. Outside Successive mode only the first
                // count is kept, and the scan runs at the recording speed.
                if (Math.Abs(speed.Value - recordingSpeed.Value) > 0.1f)
                {
                    // We need to update the frames
                    float speedFactor = speed.Value / recordingSpeed.Value;
                    frameCounts = frameCounts.Select(x => x > 0 ? (int) MathF.Ceiling(x * speedFactor) : x).ToArray();
                    if (mc.Mode != MultiCamera.MultiCameraMode.Successive)
                    {
                        frameCounts = [frameCounts[0]];
                    }
                    Logger.Debug($"Multi camera: Updated speed from {speed} to {recordingSpeed}, frames [{string.Join(", ", frameCounts)}]");
                    speed = recordingSpeed;
                }
            }
            
            bool includeObjectShape = args.GetValue<bool>("IncludeObjectShape", true);
            // Prediction is set up here, but StartPredict is deferred to the scan-start callback,
            // so frames are counted from the start of motion. Its completion action sets the event
            // waited on after the scan.
            runtime.InitPredict(camera, includeObjectShape, runtime.BroadcastPredictionLines, runtime.BroadcastPredictionObject, 
                cameraIds);
            waitCaptureFinished = new ManualResetEventSlim();
            onScanStarted = () =>
            {
                runtime.WorkflowHandler.StartPredict(frameCounts, null, waitCaptureFinished.Set, motor);
                Logger.Debug("Scan started received");
            };
        }

        // Set timeout to max of 5x movement and predefined motor timeout
        var speedLimited = speed.LimitByMaxSpeed(maxSpeed);
        // Example: a path that takes 8 s at the limited speed gives 40 s, and the larger of that
        // and the motor default is used.
        Time timeOut = Time.Max(motor.DefaultScanTimeOut, pathLength.TimeToTravel(speedLimited).Multiplied(5));

        // This stays empty in DemoByLength mode, so that mode always returns the placeholder
        // result.
        string status = "";
        try
        {
            // Prepare motor and cameras
            // Start taking snapshot taking images to dump earlier pipeline values
            motor.PreCaptureWarmup(args.ProgressManager, camera);
            // The motor is bound to the camera for the duration of the scan; the finally block
            // unbinds it even when an error occurs.
            camera.SetMotorForScan(motor);
            if (mode == "DemoByLength")
            {
                // An interval of 0, the default, turns off periodic dark references, because the
                // callback checks for Ms > 0.
                var timeSec = args.GetValue<int>("DarkReferenceIntervalTimeSec", 0);
                var stopwatch = Stopwatch.StartNew();
                Time.Seconds demoModeDarkReferenceTime = new(timeSec);
                Logger.Info($"Dark reference interval time: {demoModeDarkReferenceTime}");
                // Special scan start mode: Demo, start scan from center instead of edge to free up drier axis
                motor.Demo(startLocation, pathLength.WithScanMarginal(motor.ScanMargin).Value, speedLimited.Value, movementSpeed, maxSpeed,
                    () =>
                    {
                        onScanStarted();
                        motor.State = MotorDriver.ScanState.Scanning;
                    }, () =>
                    {
                        // When an interval is set, each call takes a dark reference once the
                        // stopwatch passes it, then restarts the stopwatch. With 30, that is at
                        // most one dark reference per 30 s.
                        if (demoModeDarkReferenceTime.Ms > 0 && stopwatch.ElapsedMilliseconds > demoModeDarkReferenceTime.Ms)
                        {
                            runtime.TakeDarkReference();
                            stopwatch.Restart();
                        }
                    }, () =>
                    {
                        motor.State = MotorDriver.ScanState.Returning;
                    }, timeOut);
            }
            else
            {
                var scanDto = new MotorDriver.ScanDto(
                    mode,
                    startLocation,
                    pathLength.WithScanMarginal(motor.ScanMargin).Value,
                    pathLength.Value, // For ULS, NO marginals are added to the path length and instead each RUN is adjusted with the marginals
                    speedLimited.Value,
                    movementSpeed,
                    maxSpeed,
                    () =>
                    {
                        onScanStarted();
                        motor.State = MotorDriver.ScanState.Scanning;
                    },
                    () =>
                    {
                        motor.State = MotorDriver.ScanState.Returning;
                        // In white-reference mode the flag is false, so reaching the end leaves
                        // the event for the background task to set.
                        if (waitCaptureFinished != null & setFinishedWhenReachedEnd)
                        {
                            waitCaptureFinished.Set();    
                        }
                    },
                    timeOut,
                    cameraIds,
                    runtime,
                    (o)=>
                    {
                        // This runs per camera. It returns the finish event for that camera's
                        // session, or the shared event when no session matches the ID.
                        return StartSpecificCamera(runtime.WorkflowHandler.Sessions, waitCaptureFinished, motor, o);
                    },
                    args.ProgressManager,
                    frameCounts, // if frameCounts = -1 , all frames are captured until wait is signaled
                    disableWaits);
                
                // Start scan, will block until finished
                status = motor.Scan(scanDto);
            }
            if (waitCaptureFinished != null && frameCounts[0] > 0)  // const for never ending
            {
                // The timeout comes from the camera for the first frame count. The result of Wait
                // is not checked. Cancelling the token throws OperationCanceledException, which is
                // caught below.
                waitCaptureFinished.Wait(camera.TimeOut(frameCounts[0]).TimeSpan, args.ProgressManager.Token);
            }
            if (whiteReferenceError != null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the background task's original
                // stack trace.
                ExceptionDispatchInfo.Capture(whiteReferenceError).Throw();
            }

        }
        catch (OperationCanceledException)
        {
            // A cancellation is logged and swallowed, and the status gathered so far is returned
            // as a normal result.
            Logger.Debug($"Scan cancelled");
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error during scan");
            throw;
        }
        finally
        {
            camera.SetMotorForScan(null);
        }

        // An empty status becomes the fixed JSON placeholder, so the caller always gets a
        // non-empty result.
        return new CommandResult(string.IsNullOrEmpty(status) ? "{\"-1\":\"NA\"}" : status);
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Starts the prediction session whose camera matches the requested ID, with a new event that
    /// the session sets when it finishes. After the camera begins ignoring frames, a background
    /// task waits until the motor reaches this camera's offset start position and then stops
    /// ignoring. As a result, each camera's frames begin at its own position. When no session
    /// matches, the shared event is returned unchanged.
    /// </summary>
    private static ManualResetEventSlim? StartSpecificCamera(List<PredictSession> sessions, ManualResetEventSlim? waitCaptureFinished, 
        MotorDriver motor, MotorDriver.StartCameraArguments args)
    {
        var (cameraId, timeOut, signalAt) = args;
        var session =sessions.FirstOrDefault(s => s.Camera.CameraId == cameraId);
        if (session == null)
            return waitCaptureFinished;
        ManualResetEventSlim finishedEvent = new (false);
        session.Start(timeOut, finishedEvent.Set, true, signalAt);
        session.Camera.WaitUntilIgnoredFrames();
        Task.Run(() =>
        {
            session.Camera.WaitForCameraToReachStartPosition(motor, session.Camera.Offset);
            session.Camera.StopIgnoringFrames();
        });
        return finishedEvent;
    }

}
