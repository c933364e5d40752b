using System.Globalization;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// The three band indices shown as red, green and blue.
/// </summary>
public class RgbBands
{
    public enum Band
    {
        R = 0,
        G = 1,
        B = 2,
        Red = R,
        Green = G,
        Blue = B
    }

    /// <summary>
    /// Wavelengths in nm that red, green and blue are taken at when a camera covers them.
    /// </summary>
    private static readonly float[] VisibleWavelengths = [640, 550, 460];

    private readonly int[] _bands;

    public RgbBands(int red, int green, int blue)
    {
        _bands = [red, green, blue];
    }

    public RgbBands(List<int> bands)
    {
        _bands = bands.ToArray();
    }

    public int this[int index] => _bands[index];

    public int this[Band band] => _bands[(int)band];

    public int Size() => _bands.Length;

    public int[] Array() => _bands;

    public string ToCommaSeparatedString() => string.Join(",", _bands);

    /// <summary>
    /// Parses "r;g;b" or "r,g,b"; an empty string gives null.
    /// </summary>
    public static RgbBands? FromString(string? bands)
    {
        if (string.IsNullOrWhiteSpace(bands))
        {
            return null;
        }

        return new RgbBands(bands.Split([';', ','], StringSplitOptions.TrimEntries)
            .Select(b => int.Parse(b, CultureInfo.InvariantCulture)).ToList());
    }

    /// <summary>
    /// The bands the camera is set to show, or else the default bands for its wavelengths.
    /// </summary>
    public static RgbBands FromCamera(ICamera camera)
    {
        return FromString(camera.RgbBands) ?? FromDefault(new BandCount(camera.ImageHeight), BandNames.FromCamera(camera));
    }

    /// <summary>
    /// When the band names are wavelengths that span the visible range, the bands closest to red,
    /// green and blue; otherwise the bands at one, two and three quarters of the band count, as a
    /// frame picks them.
    /// </summary>
    public static RgbBands FromDefault(BandCount bandCount, BandNames? bandNames = null)
    {
        float[]? wavelengths = bandNames?.ToFloatArray();
        if (wavelengths is { Length: > 0 } && wavelengths.All(float.IsFinite) &&
            wavelengths.Min() <= VisibleWavelengths.Min() && wavelengths.Max() >= VisibleWavelengths.Max())
        {
            return new RgbBands(VisibleWavelengths.Select(target => ClosestIndex(wavelengths, target)).ToList());
        }

        return new RgbBands(Enumerable.Range(1, 3).Select(quarter => (int)(bandCount.Value / 4d * quarter)).ToList());
    }

    /// <summary>
    /// Maps each band to its position in the array of the bands actually used (the closest one if it
    /// is not used itself).
    /// </summary>
    public RgbBands FromActual(int[] actualBands)
    {
        return new RgbBands(_bands.Select(band => ClosestIndex(actualBands.Select(b => (float)b).ToArray(), band)).ToList());
    }

    private static int ClosestIndex(float[] values, float target)
    {
        int closest = 0;
        for (int i = 1; i < values.Length; i++)
        {
            if (Math.Abs(values[i] - target) < Math.Abs(values[closest] - target))
            {
                closest = i;
            }
        }

        return closest;
    }
}
