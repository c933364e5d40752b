/*
 * Runs commands through CommandHandler in the same way the command server does, against a runtime
 * built over a fresh copy of the example workspace. Each test gets its own workspace copy and its
 * own temporary folder. Dispose releases the runtime and then deletes both folders. Run builds the
 * JSON argument line and turns any exception into an error reply. AssertRefused checks the error
 * kind and the start of the message. The tests cover model training and import, camera listing,
 * motor loading and stopping, and the refusals the licence gate and unknown names produce.
 */
using System.Globalization;
using System.Text.Json;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tests;

/// <summary>
/// Commands run as the command server runs them, on a runtime over a copy of the example workspace
/// (without a licence, so licensed steps are refused and the loaders are called behind that gate).
/// </summary>
public class CommandTests : IDisposable
{
    /// <summary>
    /// One handler is shared by every test, and each command is looked up by name on every call.
    /// </summary>
    private static readonly CommandHandler Commands = new();
    /// <summary>
    /// Three free ports are given to the workspace copy so that it does not bind ports that are
    /// already in use.
    /// </summary>
    private readonly string _workspace = RuntimeServerTests.CopyExampleWorkspace(
        RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort(), RuntimeServerTests.FreePort());
    /// <summary>
    /// Holds the generated CSV and model files, and is deleted along with the workspace.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("breeze-commands").FullName;
    private readonly Runtime _runtime;

    public CommandTests()
    {
        _runtime = RuntimeOver(_workspace);
    }

    public void Dispose()
    {
        // The runtime is disposed before its workspace folder is deleted beneath it.
        _runtime.Dispose();
        Directory.Delete(_workspace, true);
        Directory.Delete(_dir, true);
    }

    private CommandResult Run(string command, string arguments = "") => Run(_runtime, command, arguments);

    /// <summary>
    /// A runtime over the workspace folder, made as Program makes it (without the file watcher).
    /// </summary>
    internal static Runtime RuntimeOver(string workspace) =>
        new(new OwnedDisposable<IWorkspace>(() => new DefaultWorkspace(new WorkspacePath(workspace), false)).HandOver(),
            new EventServerOptions(), CameraTypes.ProductionCameraTypes);

    /// <summary>
    /// As the command server runs a line: synchronously, an exception becoming the error reply.
    /// </summary>
    internal static CommandResult Run(Runtime runtime, string command, string arguments = "")
    {
        // The arguments string is appended directly after Delayed, so it must start with a comma
        // or be empty.
        var args = new CommandArgs($"{{\"Command\":\"{command}\",\"Id\":\"1\",\"Delayed\":false{arguments}}}", null!,
            runtime.OnError, new EventBreezeProgress(runtime));
        try
        {
            // GetCommand picks the handler by name, and Execute runs it synchronously on this
            // thread.
            return Commands.GetCommand(command).Execute(args, runtime);
        }
        catch (Exception e)
        {
            // Wrapping the exception keeps a thrown error as a failed result with an error kind,
            // instead of failing the test.
            return new CommandResult(new RuntimeEvent(e));
        }
    }

    internal static void AssertRefused(CommandResult result, string error, string message = "")
    {
        Assert.False(result.Success);
        Assert.Equal(error, result.Error);
        // An empty expected message matches any text, so the call checks only the error kind, and
        // on failure it shows the actual error and message.
        Assert.True(result.Message.StartsWith(message), result.Error + ": " + result.Message);
    }

    // "label;f1;f2" with labels 1 and 2 far apart.
    private string WriteData(string name, int rows)
    {
        // Seeding with the row count makes each file reproducible.
        var random = new Random(rows);
        var path = Path.Combine(_dir, name);
        // Labels alternate 1, 2, 1, ..., and the features are 3·label and -2·label plus noise in
        // [0, 1). For label 2 this gives a first feature in [6, 7) and a second in [-4, -3).
        File.WriteAllLines(path, Enumerable.Range(0, rows).Select(i => i % 2 + 1).Select(label =>
            label + ";" + string.Join(";", new[] { label * 3, -label * 2 }.Select(v =>
                (v + random.NextDouble()).ToString(CultureInfo.InvariantCulture)))));
        return path;
    }

    [Fact]
    public void TrainMethodsAreListedPerTypeAndATrainedModelIsImportedAndScored()
    {
        Assert.Contains("LightGbm;Decision Tree (LGBM)", Run("GetTrainMethods", ",\"Type\":\"Classification\"").Message);
        Assert.Contains("FastTree;Decision Tree (Fast Tree)", Run("GetTrainMethods", ",\"Type\":\"Quantification\"").Message);
        Assert.Equal("K-means;K-means", Run("GetTrainMethods", ",\"Type\":\"Clustering\"").Message);
        // Without a Type, the listing command fails.
        Assert.False(Run("GetTrainMethods").Success);

        var model = Path.Combine(_dir, "model.onnx");
        var test = WriteData("test.csv", 40);
        // Auto with a one-unit time budget and 3 folds, trained on 100 rows and tested on a
        // separate 40-row file.
        var trained = Run("Train", $",\"Type\":\"Classification\",\"Method\":\"Auto\",\"Metric\":\"MicroAccuracy\",\"Time\":1," +
            $"\"NumberOfFolds\":3,\"DataFile\":\"{WriteData("train.csv", 100)}\",\"TestDataFile\":\"{test}\",\"ModelFilePath\":\"{model}\"");
        Assert.True(trained.Success, trained.Message);
        // The best result is taken to be the first entry of Results.
        var best = JsonDocument.Parse(trained.Message).RootElement.GetProperty("Results")[0];
        Assert.True(best.GetProperty("AccuracyTest").GetDouble() > 0.95, trained.Message);

        var imported = Run("OnnxImport", $",\"FilePath\":\"{model}\",\"EvaluationDataFilePath\":\"{test}\",\"ModelType\":\"Classification\"");
        Assert.True(imported.Success, imported.Message);
        // The import reply is a score followed by ';', which is trimmed off before parsing.
        Assert.EndsWith(";", imported.Message);
        Assert.True(float.Parse(imported.Message.TrimEnd(';')) > 0.95, imported.Message);
    }

    [Fact]
    public void CameraTypesAndModesAreListedAndInitializingIsRefusedByTheLicence()
    {
        // The Basler type lists no camera types, and its modes call fails because it has no static
        // GetModes.
        Assert.Equal("[]", Run("GetCameraTypes", ",\"DeviceName\":\"BaslerCamera\"").Message);
        AssertRefused(Run("GetCameraModes", ",\"DeviceName\":\"BaslerCamera\""), "UnknownError",
            "Static method \"GetModes\" is not implemented for camera BaslerCamera");
        Assert.Equal("[{\"CameraType\":\"FX10\"}]", Run("GetCameraTypes", ",\"DeviceName\":\"CameraIndexSampleMover\",\"CameraType\":\"FX10\"").Message);
        Assert.Equal("0#Mode 1;1#Mode 2", Run("GetCameraModes", ",\"DeviceName\":\"CameraIndexSampleMover\"").Message);
        AssertRefused(Run("GetCameraTypes", ",\"DeviceName\":\"Nope\""), "GeneralError", "Cannot find camera type \"Nope\"");

        // Initializing is licensed, so it is refused before the camera is touched.
        AssertRefused(Run("InitializeCamera", ",\"DeviceName\":\"BaslerCamera\""), "InvalidLicense", "");
    }

    [Fact]
    public void TrayIsLoadedByNameStoppedByCommandAndReadBackAndUnknownNamesAndIdsAreRefused()
    {
        var id = Run("InitializeMotor", ",\"DeviceName\":\"TestSampleMoverTray\"").Message;
        // Loading the same name again returns the same id, not a second motor.
        Assert.Equal(id, Run("InitializeMotor", ",\"DeviceName\":\"TestSampleMoverTray\"").Message);
        AssertRefused(Run("Move", $",\"MotorId\":\"{id}\",\"Destination\":10,\"Speed\":10"), "InvalidLicense", "");

        // The Move command is licensed, so the move is started on the loaded motor itself.
        var motor = _runtime.GetInitializedMotor(id)!;
        // An absolute move to 100 at speed 20, with a ten-second limit.
        var move = Task.Run(() => motor.Move(100, MotorDriveMode.Absolute, MotorDirection.Forward, 20, Time.TenSeconds));
        // Stop is only meaningful once the motor is actually running, so the test waits up to 5 s
        // for that.
        Assert.True(SpinWait.SpinUntil(() => motor.IsRunning, 5000));
        // The short sleep lets the motor travel some distance, so that a position of at least 1
        // shows it moved and a position of at most 90 shows Stop cut it short.
        Thread.Sleep(200);
        Assert.True(Run("Stop", $",\"MotorId\":\"{id}\"").Success);
        Assert.True(move.Wait(5000));
        var position = float.Parse(Run("GetMotorProperty", $",\"MotorId\":\"{id}\",\"Property\":\"Position\"").Message);
        // The property command reports the motor's own position, not a separate copy.
        Assert.Equal(motor.Position, position);
        Assert.InRange(position, 1f, 90f);

        AssertRefused(Run("InitializeMotor", ",\"DeviceName\":\"Nope\""), "GeneralError",
            "Could not find the specified motor.\nAvailable devices");
        Assert.True(Run("DisconnectMotor", $",\"MotorId\":\"{id}\"").Success);
        // After the disconnect, each motor command refuses the id as unknown.
        foreach (var command in new[] { "Move", "Stop", "GetMotorProperty", "DisconnectMotor" })
            AssertRefused(Run(command, $",\"MotorId\":\"{id}\",\"Property\":\"Position\""), "GeneralError",
                $"Could not find motor with the specified guid: {id}");
    }

    [Fact]
    public void ZalneTiaDevicesFailWithTheirOwnNotFoundErrorsAndAnUnknownCameraProcessIsRefused()
    {
        // Shared by the camera and stepper calls below.
        var args = $",\"SetFilePath\":\"{_dir}\",\"CameraType\":\"FX17\"";
        AssertRefused(Run("InitializeCamera", ",\"DeviceName\":\"ZalneTiaCamera\"" + args), "InvalidLicense", "");
        // Calling the loader directly passes the licence gate and reaches the device search
        // itself.
        var camera = Assert.Throws<InvalidOperationException>(() => _runtime.CameraLoader.InitializeCamera(
            new CommandArgs(new Dictionary<string, string> { ["DeviceName"] = "ZalneTiaCamera", ["SetFilePath"] = _dir, ["CameraType"] = "FX17" })));
        Assert.StartsWith("Could not find requested camera:", camera.Message);

        // Loading a motor is not licensed, so the stepper reaches its own stage search through the runtime.
        File.WriteAllText(Path.Combine(_dir, "zalnetia_auxiliary.json"), "{}");
        // The stepper fails in its own stage detection, which reports as UnknownError.
        AssertRefused(Run("InitializeMotor", ",\"DeviceName\":\"ZalneTiaStepperTableMotor\"" + args), "UnknownError", "Unable to detect stage.");

        // With no camera loaded, the process name is not checked at all.
        AssertRefused(Run("StartCameraProcess", ",\"ProcessName\":\"Nope\""), "GeneralError", "Camera 0 is not initialized");
        // Loads the sample camera directly, skipping the licensed command, so that camera 0
        // exists.
        _runtime.CameraLoader.InitializeCamera(new CommandArgs(new Dictionary<string, string> { ["DeviceName"] = "CameraIndexSampleMover" }));
        // An unknown process name fails when it is parsed as an enum value.
        AssertRefused(Run("StartCameraProcess", ",\"ProcessName\":\"Nope\""), "UnknownError", "Requested value 'Nope' was not found");
        // A known process name that this camera cannot run gets its own error kind.
        AssertRefused(Run("StartCameraProcess", ",\"ProcessName\":\"TelopsStartCalibration\""), "StartCameraProcessError", "Camera 0: TelopsStartCalibration");
    }
}
