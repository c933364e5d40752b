/*
 * Checks ReferenceHandler taking dark and white references from a simulated camera, writing them
 * through a stand-alone workspace, and reloading the latest files for each camera id. It also
 * covers dimension and quality checks and the reporting of references that have timed out. Further
 * tests cover CameraReader's frame thinning, the reference target file and the licence gate.
 * FrameCamera encodes camera id, frame number, band and pixel in each value, so reference averages
 * can be predicted exactly. ReferenceWorkspace stands in for IWorkspace: it answers three members
 * and throws NotSupportedException for any other.
 */
using System.Reflection;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.License;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Runtime.Tests;

public class ReferenceTests : IDisposable
{
    /// <summary>
    /// Each reference is averaged over four frames, since the camera returns this count from both
    /// frame count overrides.
    /// </summary>
    private const int Frames = 4;
    private readonly string _folder = Directory.CreateTempSubdirectory("breeze-ref").FullName;
    private readonly MeasurementSettings _settings = new(false) { UseWhiteRefIntensity = false };

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Frame n of camera id c gives band b, pixel p the value offset + 1000 c + 10 n + 3 b + p,
    /// where the offset is 0 with the shutter closed and 500 with it open.
    /// </summary>
    private sealed class FrameCamera(int cameraId, int bands = 2, int pixels = 3) : Camera
    {
        /// <summary>
        /// The shutter state sets the 0 or 500 offset, and the frame counter, reset by
        /// PreCaptureFrames, numbers frames within one capture.
        /// </summary>
        private bool _closed;
        private int _frame;

        /// <summary>
        /// Averaging 10n over frames 0 to 3 gives 10 · (Frames - 1) / 2 = 15; for example, camera 1
        /// white, band 1, pixel 2 averages 500 + 1000 + 15 + 3 + 2 = 1520.
        /// </summary>
        public static float Average(int cameraId, bool dark, int band, int pixel) =>
            (dark ? 0 : 500) + 1000 * cameraId + 10 * (Frames - 1) / 2f + 3 * band + pixel;

        public override float IntegrationTime { get; set; } = 5;
        public override float FrameRate { get; set; } = 100;
        public override int ImageWidth => pixels;
        public override int ImageHeight => bands;
        public override string Wavelengths => string.Join(";", Enumerable.Range(0, bands).Select(b => 400 + 10 * b));
        public override float MaxSignal => 4095;
        public override float Temperature => 30;
        public override DataSize DataSize => DataSize.Float;
        public override Interleave Interleave => Interleave.Bil;
        public override string GetName => "Frame camera";
        public override string GetCameraType => "Test";
        public override bool Shutter => _closed;
        public override int? DarkReferenceFrameCountOverride => Frames;
        public override int? WhiteReferenceFrameCountOverride => Frames;
        public override void OpenShutter() => _closed = false;
        public override void CloseShutter() => _closed = true;
        /// <summary>
        /// CameraId, which every frame value uses, is only set here, so Connect calls Initialize
        /// before use.
        /// </summary>
        public override void Initialize(CommandArgs arguments)
        {
            CameraId = cameraId;
            ShowLogger = false;
        }
        public override void PreCaptureFrames() => _frame = 0;
        public override void PostCaptureFrames() { }

        /// <summary>
        /// Values are laid out band by band with pixels inside, matching the BIL interleave, and
        /// handed to the callback as float bytes with the frame number before it is incremented.
        /// </summary>
        public override void CaptureFrame()
        {
            var values = new float[bands * pixels];
            for (var b = 0; b < bands; b++)
                for (var p = 0; p < pixels; p++)
                    values[b * pixels + p] = (_closed ? 0 : 500) + 1000 * CameraId + 10 * _frame + 3 * b + p;
            var bytes = new byte[values.Length * sizeof(float)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            OnFrameCallback!.OnFrame(new DataBuffer(bytes), DateTime.UtcNow.Ticks, _frame++, 1, Temperature);
        }
    }

    /// <summary>
    /// The workspace's reference part as DefaultWorkspace has it: one folder per type, files named by
    /// the time they are written.
    /// </summary>
    public class ReferenceWorkspace : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create builds the proxy without arguments, so CreateHandler sets these
        /// fields afterwards.
        /// </summary>
        public WorkspacePath Path = null!;
        public MeasurementSettings Settings = null!;

        /// <summary>
        /// Dispatches by member name; the settings property reaches here as its getter
        /// "get_MeasurementSettings".
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_MeasurementSettings" => Settings,
            "GetReferenceFilePath" => Path.GetReferenceFolderPath((ReferenceType)args![0]!, (SpectralReferenceQuality.ReferenceState)args[1]!),
            "WriteReferenceToFile" => Write((ICamera)args![0]!, (SpectralReference)args[1]!),
            _ => throw new NotSupportedException(method.Name)
        };

        /// <summary>
        /// Writes into the Ok folder of the reference's type, naming the file by local time to the
        /// second, with a suffix appended until no .raw of that name exists.
        /// </summary>
        private string Write(ICamera camera, SpectralReference reference)
        {
            string folder = Path.GetReferenceFolderPath(reference.Type(), SpectralReferenceQuality.ReferenceState.Ok);
            string name = $"{DateTime.Now:yyyyMMdd_HHmmss}";
            for (var i = 1; File.Exists(System.IO.Path.Combine(folder, name + ".raw")); i++)
            {
                name += $"_{i}";
            }

            // The written file is stored on the reference, and the returned name is the base name
            // without extension.
            reference.RawFile = RawFileWriter.WriteFramesAndHeader(folder, name, reference.ReadHeader(), reference.ReadSingleFrameIterator(null),
                BandNames.FromCamera(camera), RgbBands.FromCamera(camera), reference.CreateDescription(camera), null, reference.ReferenceTarget,
                dataIgnoreValue: camera.DataIgnoreValue);
            return name;
        }
    }

    /// <summary>
    /// By default the outdated callback just returns true; the timeout test passes its own to
    /// record calls.
    /// </summary>
    private ReferenceHandler CreateHandler(Func<ReferenceType, bool>? outdated = null)
    {
        var workspace = DispatchProxy.Create<IWorkspace, ReferenceWorkspace>();
        ((ReferenceWorkspace)(object)workspace).Path = new WorkspacePath(_folder);
        ((ReferenceWorkspace)(object)workspace).Settings = _settings;
        return new ReferenceHandler(new BreezeLicense(), _settings, _ => { }, outdated ?? (_ => true), new CameraReader(), workspace);
    }

    private static FrameCamera Connect(int cameraId, int bands = 2, int pixels = 3)
    {
        var camera = new FrameCamera(cameraId, bands, pixels);
        camera.Initialize(new CommandArgs());
        return camera;
    }

    /// <summary>
    /// The averages are compared to three decimal places against FrameCamera.Average.
    /// </summary>
    private static void AssertAverage(SpectralReference? reference, int cameraId, bool dark)
    {
        Assert.NotNull(reference);
        Assert.Equal(Frames, reference.ReadFrames().Count);
        var average = reference.GetAverageMatrix();
        for (var b = 0; b < 2; b++)
            for (var p = 0; p < 3; p++)
                Assert.Equal(FrameCamera.Average(cameraId, dark, b, p), average[b, p], 3);
    }

    [Fact]
    public void TakenReferencesAverageTheCameraFramesPerCameraIdAndReloadAsTheLatestFiles()
    {
        var handler = CreateHandler();
        var cameras = new[] { Connect(0), Connect(1) };
        foreach (var camera in cameras)
        {
            // The dark is taken shut (offset 0) and the white open (offset 500), once for each
            // camera id.
            camera.CloseShutter();
            handler.TakeDarkReference(null, camera, ReferenceHandler.ReferenceAction.Take);
            camera.OpenShutter();
            handler.TakeWhiteReference(BreezeProgressImpl.CreateEmpty(), camera, ReferenceHandler.ReferenceAction.Take);
        }

        foreach (var id in new[] { 0, 1 })
        {
            AssertAverage(handler.GetDarkReference(id), id, true);
            AssertAverage(handler.GetWhiteReference(id), id, false);
            Assert.True(handler.GetDarkReference(id)!.Exists());
        }

        // A newer dark of camera 0 (taken with the shutter open) is the one a new handler loads.
        handler.TakeDarkReference(null, cameras[0], ReferenceHandler.ReferenceAction.Take);
        var reloaded = CreateHandler();
        foreach (var camera in cameras)
        {
            // Each camera loads the newest files of its own id, so camera 0 gets the open-shutter
            // dark taken last.
            reloaded.SetAllReferencesFromLatestFiles(camera, true, null);
        }

        AssertAverage(reloaded.GetDarkReference(0), 0, false);
        AssertAverage(reloaded.GetWhiteReference(0), 0, false);
        AssertAverage(reloaded.GetDarkReference(1), 1, true);
        AssertAverage(reloaded.GetWhiteReference(1), 1, false);
        // Reloading picks the same file the first handler wrote last.
        Assert.Equal(handler.GetDarkReference(0)!.File, reloaded.GetDarkReference(0)!.File);

        // Taken references are assessed; a value at the max signal makes one an Error.
        var white = handler.GetWhiteReference(1)!;
        Assert.Equal(SpectralReferenceQuality.ReferenceState.Ok, white.Quality!.State);
        // A quality assessment gives eight result fields.
        Assert.Equal(8, white.Quality.CreateResultFields().Length);
        // Using its own highest value as the maximum signal puts that value at the limit, which
        // turns the state to Error.
        white.AssessQuality(new MaxSignal(white.Quality.MaxValues.Max));
        Assert.Equal(SpectralReferenceQuality.ReferenceState.Error, white.Quality.State);

        // Memory references are set but not written.
        handler.TakeDarkReference(null, cameras[1], ReferenceHandler.ReferenceAction.Memory);
        // A Memory action replaces the reference but leaves it without a file.
        Assert.Null(handler.GetDarkReference(1)!.File);
    }

    [Fact]
    public void ReflectanceTargetFileInTheCountLayoutIsReadAfterItsHeaderLine()
    {
        var file = Path.Combine(_folder, "target.txt");
        // The layout is a title line, the count 2, that many wavelengths, then that many target
        // values; only the values come back, joined by ';'.
        File.WriteAllLines(file, ["Spectralon 99%", "2", "400", "410", "0.5", "0.25"]);
        var camera = Connect(0);
        camera.ReferenceTargetFile = file;
        Assert.Equal("0.5;0.25", camera.ReferenceTargetValues);
    }

    [Fact]
    public void ReferenceOfOtherDimensionsIsRefused()
    {
        var handler = CreateHandler();
        var camera = Connect(0);
        camera.CloseShutter();
        var dark = handler.TakeDarkReference(null, camera, ReferenceHandler.ReferenceAction.Take)!;

        // Same camera id, but four pixels instead of three.
        var wider = Connect(0, pixels: 4);
        Assert.Throws<CodedException>(() => dark.CheckDimensionsOrThrow(wider));
        // The refusal holds for the reference in memory and for the same file loaded again through
        // LoadDark.
        Assert.Throws<CodedException>(() => LoadDark(ReferenceType.Dark, new RawFile(dark.File!), new MaxSignal(4095), _settings)
            .CheckDimensionsOrThrow(wider));
        // The camera that took the dark passes the check.
        dark.CheckDimensionsOrThrow(camera);

        // The latest files do not fit the wider camera, so it gets none.
        handler.SetAllReferencesFromLatestFiles(wider, true, null);
        Assert.Null(handler.GetDarkReference(0));
    }

    [Fact]
    public async Task OutdatedReferenceIsReportedOnceAndNeverOutdatedOneNot()
    {
        // The callback is called by the handler's timed checks after Start, so access to the list
        // is locked.
        var reported = new List<ReferenceType>();
        var first = new TaskCompletionSource();
        var handler = CreateHandler(type =>
        {
            lock (reported) reported.Add(type);
            first.TrySetResult();
            return true;
        });
        // The dark expires after 100 ms; the white keeps the settings default, reported as
        // TimeSpan.MaxValue.
        _settings.DarkReferenceValid = TimeSpan.FromMilliseconds(100);
        var camera = Connect(0);
        handler.TakeDarkReference(null, camera, ReferenceHandler.ReferenceAction.Take);
        handler.TakeWhiteReference(BreezeProgressImpl.CreateEmpty(), camera, ReferenceHandler.ReferenceAction.Take);
        Assert.Equal(TimeSpan.MaxValue, handler.GetReferenceValidTimeSpan(ReferenceType.White));

        handler.Start();
        // Waits up to five seconds for the first report, then leaves time for a further check
        // before CleanUp stops the handler.
        await first.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // A second check passes before the handler stops.
        await Task.Delay(1500);
        handler.CleanUp();

        Assert.Equal(TimeSpan.Zero, handler.GetReferenceValidTimeSpan(ReferenceType.Dark));
        // The expired dark is reported only once and the white never.
        lock (reported) Assert.Equal(new[] { ReferenceType.Dark }, reported);
    }

    [Fact]
    public void ReaderHandsOnTheFrameRatioShareFromTheReuseQueue()
    {
        var camera = Connect(0);
        var reader = new CameraReader();
        // The frames are handed out from a reuse queue of two buffers, which each frame refers
        // back to.
        var queue = reader.InitiateReuseQueue(camera, 2);
        var frames = new List<RawFrame>();
        // FrameRatio is static, so it is reset in finally for the other tests.
        CameraReader.FrameRatio = 0.5f;
        try
        {
            // Of eight captured frames, a ratio of 0.5 passes every second, numbers 1, 3, 5 and 7.
            reader.CaptureFrames(camera, 8, true, frames.Add, () => { }, e => throw e).Wait();
        }
        finally
        {
            CameraReader.FrameRatio = 1;
        }

        Assert.Equal(new long[] { 1, 3, 5, 7 }, frames.Select(f => f.FrameNumber));
        Assert.All(frames, f => Assert.Same(queue, f.ReuseQueue));
        // Frame 7, band 1, pixel 2 of camera 0 with the shutter open: 500 + 70 + 3 + 2 = 575.
        Assert.Equal(500 + 10 * 7 + 3 + 2, frames[^1][1, 2]);
    }

    [Fact]
    public void LicenceGateRefusesWithoutAndWithAnUnverifiedFile()
    {
        // The test uses the real licence file path, so any existing content is saved and restored
        // in finally.
        string file = BreezePaths.LicenseFilePath;
        string? kept = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            File.Delete(file);
            var license = new BreezeLicense();
            Assert.Contains("No licence file", Assert.Throws<BreezeLicense.LicenseException>(license.AssertLicense).Message);

            // A base64 registration and a signature part joined by a dot: the format is read, but
            // the signature check fails and the expiry date string stays empty.
            var registration = Convert.ToBase64String("""{"Id":1,"Lid":2,"SerialUac":"x","Timestamp":0,"IsArchived":false,"IsUnbound":false,"ExpiryDate":"2999-01-01T00:00:00"}"""u8.ToArray());
            File.WriteAllText(file, registration + "." + Convert.ToBase64String(new byte[256]));
            Assert.Contains("cannot be verified", Assert.Throws<BreezeLicense.LicenseException>(license.AssertLicense).Message);
            Assert.Equal("", license.GetLicenseExpiryDateString());

            // Text that isn't in the registration.signature form is refused as well.
            File.WriteAllText(file, "not a licence");
            Assert.Throws<BreezeLicense.LicenseException>(license.AssertLicense);
        }
        finally
        {
            if (kept != null) File.WriteAllText(file, kept);
            else File.Delete(file);
        }
    }
}
