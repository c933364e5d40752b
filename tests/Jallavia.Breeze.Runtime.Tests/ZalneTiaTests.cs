/*
 * Checks that the ZalneTia camera and stepper-table drivers fail with specific exceptions and
 * messages when no hardware answers. Each test uses a fresh temporary directory as its settings
 * location and deletes it in a finally block, so files written during the test are removed even
 * when an assertion fails. Devices are built through reflection, the same way the loaders build
 * them.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.ZalneTia;

namespace Jallavia.Breeze.Runtime.Tests;

public class ZalneTiaTests
{
    [Fact]
    public void CamerasFindNoneAndReportTheRequestedCameraAsNotFound()
    {
        var settings = Directory.CreateTempSubdirectory("zalnetia").FullName;
        try
        {
            // Created as CameraLoader creates a registered camera type.
            var args = new CommandArgs(new Dictionary<string, string> { ["SetFilePath"] = settings, ["CameraType"] = "FX17" });
            // Discovery finds nothing, so Initialize's error names "FX17" and then lists zero
            // cameras.
            Assert.Empty(ZalneTiaCamera.GetAvailableDevices(args));
            using (var camera = (Camera)Activator.CreateInstance(typeof(ZalneTiaCamera), (IRuntime?)null)!)
            {
                var error = Assert.Throws<InvalidOperationException>(() => camera.Initialize(args));
                Assert.StartsWith($"Could not find requested camera:{Environment.NewLine}FX17{Environment.NewLine}", error.Message);
                // With no cameras found, the list after the header is empty, which leaves two
                // newlines at the end of the message.
                Assert.EndsWith($"Available cameras are:{Environment.NewLine}{Environment.NewLine}", error.Message);
            }

            var settingsFile = Path.Combine(settings, "telops.json");
            // An empty JSON object is written as the Telops settings file so that the failure
            // asserted below is the connection to LWIR-1.
            File.WriteAllText(settingsFile, "{}");
            var telopsArgs = new CommandArgs(new Dictionary<string, string> { ["settingsFile"] = settingsFile, ["CameraType"] = "LWIR-1" });
            Assert.Empty(ZalneTiaTelopsCamera.GetAvailableDevices(telopsArgs));
            using var telops = (Camera)Activator.CreateInstance(typeof(ZalneTiaTelopsCamera), (IRuntime?)null)!;
            var telopsError = Assert.Throws<CodedException>(() => telops.Initialize(telopsArgs));
            // Only the message codes are compared, not the message instances.
            Assert.Equal(CodedMessage.ZalneTiaTelopsError.Code, telopsError.CodedMessage.Code);
            Assert.Contains("Failed to connect to camera: LWIR-1", telopsError.Message);
        }
        finally
        {
            Directory.Delete(settings, true);
        }
    }

    [Fact]
    public void StepperTableNeedsItsStageFileAndThenFindsNoStage()
    {
        var settings = Directory.CreateTempSubdirectory("zalnetia").FullName;
        try
        {
            // Created parameterless, as MotorLoader creates a registered motor type.
            using var motor = (MotorDriver)Activator.CreateInstance(typeof(ZalneTiaStepperTableMotor))!;
            var args = new CommandArgs(new Dictionary<string, string> { ["SetFilePath"] = settings });
            // The first Initialize runs before the auxiliary file exists, and the error names its
            // full path under the settings directory.
            var missing = Assert.Throws<FileNotFoundException>(() => motor.Initialize(args));
            Assert.Contains(Path.Combine(settings, "zalnetia_auxiliary.json"), missing.Message);

            File.WriteAllText(Path.Combine(settings, "zalnetia_auxiliary.json"), "{}");
            // The same motor instance is initialized again once the file exists.
            var notFound = Assert.Throws<StageNotFoundException>(() => motor.Initialize(args));
            // The stage error must also be a MotorNotFoundException, so handlers that catch the
            // broader type still receive it.
            Assert.IsAssignableFrom<MotorNotFoundException>(notFound);
            Assert.StartsWith("Unable to detect stage.", notFound.Message);
        }
        finally
        {
            Directory.Delete(settings, true);
        }
    }
}
