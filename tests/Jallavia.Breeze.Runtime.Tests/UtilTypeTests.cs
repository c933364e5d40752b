/*
 * Checks the runtime's small value types: band-name parsing and detector overlap, RGB band choice,
 * frame counts, max signal, scan time and bad-pixel maps. Camera-dependent parsing gets a fake
 * ICamera from a DispatchProxy whose getters are looked up by name. Frame-dependent code gets a
 * Frame backed by a 2D float array.
 */
using System.Globalization;
using System.Reflection;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tests;

public class UtilTypeTests
{
    public class CameraProxy : DispatchProxy
    {
        public Dictionary<string, object?> Values { get; } = new();
        /// <summary>
        /// Answers each interface call by method name; property getters arrive as get_Name. A
        /// member with no entry throws KeyNotFoundException from the dictionary.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => Values[method!.Name];
    }

    private static ICamera Camera(string wavelengths, int imageHeight, string rgbBands = "")
    {
        var camera = DispatchProxy.Create<ICamera, CameraProxy>();
        // The proxy is an instance of CameraProxy, so the cast through object reaches its Values.
        var values = ((CameraProxy)(object)camera).Values;
        values["get_Wavelengths"] = wavelengths;
        values["get_ImageHeight"] = imageHeight;
        values["get_RgbBands"] = rgbBands;
        return camera;
    }

    /// <summary>
    /// The first array dimension becomes the bands, or rows, and the second the pixels, or columns;
    /// the flat index is row-major.
    /// </summary>
    private sealed class TestFrame(float[,] data) : Frame(new BandCount(data.GetLength(0)), new LineWidth(data.GetLength(1)), BandNames.FromIndex(data.GetLength(0)))
    {
        public override DataSize DataType => DataSize.Float;
        public override float this[int w, int p] { get => data[w, p]; set => data[w, p] = value; }
        public override float this[int i] { get => data[i / Columns.Value, i % Columns.Value]; set => data[i / Columns.Value, i % Columns.Value] = value; }
        public override void CopyToBuffer(Array dst, int srcOffset, int dstOffset, int count) => throw new NotSupportedException();
    }

    [Fact]
    public void WavelengthListsParseWithInvariantCultureAndCamerasWithoutOneWavelengthPerBandGetIndices()
    {
        // In de-DE the decimal separator is a comma, so "400.5" only parses correctly if invariant
        // culture is used.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");

        // Entries are trimmed and the empty entry between ";;" is dropped.
        var names = BandNames.FromSemiColonSeparatedWavelengthList(" 400.5;500 ;;600");
        Assert.Equal(["400.5", "500", "600"], names);
        Assert.Equal([400.5f, 500f, 600f], names.ToFloatArray());
        Assert.Equal("400;500;600;700", BandNames.FromRange(400, 700, 4).ToWavelength());

        Assert.Equal(["400.5", "500", "600"], BandNames.FromCamera(Camera("400.5;500;600", 3)));
        // Without wavelengths the names are the 1-based indices up to ImageHeight.
        Assert.Equal(["1", "2", "3"], BandNames.FromCamera(Camera("", 3)));
    }

    [Fact]
    public void OverlapOfTwoDetectorsIsFoundAndTheFirstDetectorsOverlapBandsRemoved()
    {
        // The list rises to 400 and then falls to 250, where the second detector begins.
        var names = BandNames.FromSemiColonSeparatedWavelengthList("100;200;300;400;250;350;450");

        var overlap = names.FindOverlap();

        Assert.Equal((2, 4, 5), overlap);
        // Indices 2 and 3, which are 300 and 400, are removed because they are the first
        // detector's bands at or above 250.
        Assert.Equal(["100", "200", "250", "350", "450"], names.RemoveOverlap(overlap));
        Assert.Equal((-1, -1, -1), BandNames.FromRange(400, 1000, 7).FindOverlap());
    }

    [Fact]
    public void RgbBandsAreTheCameraSettingOrClosestToVisibleColoursOrQuartersOfTheBands()
    {
        var visible = Camera(BandNames.FromRange(400, 700, 31).ToWavelength(), 31);
        // With 31 bands at 10 nm steps from 400 nm, the indices 24, 15 and 6 are 640, 550 and 460
        // nm.
        Assert.Equal([24, 15, 6], RgbBands.FromCamera(visible).Array());

        var infrared = Camera(BandNames.FromRange(900, 1700, 100).ToWavelength(), 100);
        // No band is near a visible colour, so the quarters of 100 are used: 25, 50 and 75.
        Assert.Equal([25, 50, 75], RgbBands.FromCamera(infrared).Array());

        // The camera's own RgbBands setting wins over the wavelengths.
        Assert.Equal([3, 2, 1], RgbBands.FromCamera(Camera("", 8, "3;2;1")).Array());
        Assert.Equal([3, 2, 1], RgbBands.FromString("3,2,1")!.Array());
        Assert.Null(RgbBands.FromString(""));
        // The wavelengths 10, 20 and 5 are found at positions 1, 2 and 0 of the actual list.
        Assert.Equal([1, 2, 0], new RgbBands(10, 20, 5).FromActual([5, 10, 20, 30]).Array());
    }

    [Fact]
    public void FrameCountsAreSemicolonListsAndMissingOrEmptyMeansEndless()
    {
        Assert.Equal([100, 200], FrameCount.Parse("100; 200"));
        // An empty or null text gives the single value -1, which stands for endless.
        Assert.Equal([-1], FrameCount.Parse(""));
        Assert.Equal([-1], FrameCount.Parse((string?)null));
        Assert.Throws<FormatException>(() => FrameCount.Parse("10;x"));

        Assert.Equal([5, 6], FrameCount.Parse(new CommandArgs("{\"FrameCounts\":\"5;6\"}")));
        Assert.Equal([50], FrameCount.Parse(new CommandArgs("{\"FrameCount\":50}")));
        // Without FrameCounts or FrameCount in the arguments, the result is endless.
        Assert.Equal([-1], FrameCount.Parse(new CommandArgs("{\"SendPredictionLines\":true}")));
    }

    [Fact]
    public void MaxSignalIsTheLargestRgbValueRoundedAboveItOrTheShiftedSixteenBitRange()
    {
        var frame = new TestFrame(new float[,] { { 9000, 1 }, { 2, 300 }, { 3, 4 }, { 5, 100 } });
        var rgb = new RgbBands(1, 2, 3);

        // Row 0 holds 9000, but only bands 1 to 3 are RGB, so the largest value counted is 300.
        Assert.Equal(300, MaxSignal.FromMaxValue([frame], rgb).Value);
        Assert.True(MaxSignal.FromMaxValue([frame], rgb, MaxSignal.MaxSignalRounding.CeilingUlp).Value > 300);
        // 16 bits shifted right by 4 leaves 12 bits, and 2^12 − 1 = 4095.
        Assert.Equal(4095, MaxSignal.FromBitShift(4).Value);
        Assert.False(MaxSignal.Valid(new MaxSignal(float.NaN)) || MaxSignal.Valid(new MaxSignal(0)) || MaxSignal.Valid(null));
    }

    [Fact]
    public void ScanTimeIsTheLengthAtTheCappedSpeedAndTheMarginGrowsTheLength()
    {
        var length = new LengthMillimeter(200);

        // The speed of 50 is capped at 10, so 200 / 10 = 20 seconds.
        Assert.Equal(new Time.Seconds(20), length.TimeToTravel(new Speed(50).LimitByMaxSpeed(10)));
        // A margin of 0.1 grows 200 to 200 × 1.1 = 220.
        Assert.Equal(220, length.WithScanMarginal(0.1f).Value, 3);
    }

    [Fact]
    public void BadPixelIndicesRoundTripThroughTheOneBasedHeaderForm()
    {
        int[] indices = [1, 1002, 2000];

        // The index 1002 is one-based: 1001 zero-based, which on a line of 1000 is x 1, y 1.
        var badPixels = new BadPixels(ZalneTiaHelper.GetBadPixelMap(indices, indices.Length, 1000, 3), true);

        Assert.Equal((1, 1), (badPixels[1].X, badPixels[1].Y));
        Assert.Equal(indices, badPixels.ToBadPixelArray(1000));
    }
}
