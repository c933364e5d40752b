using System.Globalization;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// The names of the bands of a frame, in band order: wavelengths for spectral cameras, 1-based
/// indices when nothing better is known, analyse ids for prediction files.
/// </summary>
public partial class BandNames : List<string>
{
    public BandNames(IEnumerable<string> names) : base(names)
    {
    }

    public BandNames(string name) : base([name])
    {
    }

    /// <summary>
    /// Names "1" to "count".
    /// </summary>
    public static BandNames FromIndex(int count) => new(Enumerable.Range(1, count).Select(i => i.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Evenly spaced wavelengths from low to high inclusive: 400 to 1000 over 7 bands steps by 100.
    /// </summary>
    public static BandNames FromRange(float low, float high, int count)
    {
        float step = count > 1 ? (high - low) / (count - 1) : 0;
        return new BandNames(Enumerable.Range(0, count).Select(i => (low + i * step).ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Parses a camera's wavelength list, e.g. "400.5;401.7", blanks around the entries dropped.
    /// </summary>
    public static BandNames FromSemiColonSeparatedWavelengthList(string wavelengths)
    {
        return new BandNames(wavelengths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// The camera's wavelengths, or its band indices when it reports no wavelength per band.
    /// </summary>
    public static BandNames FromCamera(ICamera camera)
    {
        BandNames wavelengths = FromSemiColonSeparatedWavelengthList(camera.Wavelengths ?? "");
        return wavelengths.Count == camera.ImageHeight ? wavelengths : FromIndex(camera.ImageHeight);
    }

    public BandCount ToBandCount() => new(Count);

    /// <summary>
    /// The semicolon-separated form that cameras report as their wavelengths.
    /// </summary>
    public string ToWavelength() => string.Join(";", this);

    /// <summary>
    /// Names that are not numbers give NaN.
    /// </summary>
    public float[] ToFloatArray() => this.Select(RtDataFormat.ToNumberFloat).ToArray();

    public BandNames GetPart(int[] bands) => new(bands.Select(b => this[b]));

    /// <summary>
    /// All names except those at the masked indices.
    /// </summary>
    public BandNames Mask(int[] maskedBands) => new(this.Where((_, i) => !maskedBands.Contains(i)));

    /// <returns>The index of the name, or -1 if no band has it.</returns>
    public int GetIndexByName(string name, bool ignoreCase)
    {
        return FindIndex(n => string.Equals(n, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
    }

    /// <summary>
    /// Finds where the wavelengths of a second detector, appended after the first, start again
    /// below the last wavelength of the first. Returns the first band of the first detector inside
    /// the second detector's range, the first band of the second detector, and the last band of the
    /// second detector inside the first detector's range; (-1, -1, -1) when the wavelengths never
    /// fall back. For example 100;200;300;400;250;350;450 gives (2, 4, 5).
    /// </summary>
    public (int startOverlap, int endOverlap, int adjustmentBand) FindOverlap()
    {
        float[] wavelengths = ToFloatArray();
        for (int jump = 1; jump < wavelengths.Length; jump++)
        {
            if (wavelengths[jump] >= wavelengths[jump - 1])
            {
                continue;
            }

            int start = jump;
            while (start > 0 && wavelengths[start - 1] >= wavelengths[jump])
            {
                start--;
            }

            int adjustment = jump;
            while (adjustment + 1 < wavelengths.Length && wavelengths[adjustment + 1] <= wavelengths[jump - 1])
            {
                adjustment++;
            }

            return (start, jump, adjustment);
        }

        return (-1, -1, -1);
    }

    /// <summary>
    /// Drops the first detector's bands inside the overlap, from its start up to the second
    /// detector's first band.
    /// </summary>
    public BandNames RemoveOverlap((int startOverlap, int endOverlap, int adjustmentBand) overlap)
    {
        return new BandNames(this.Where((_, i) => i < overlap.startOverlap || i >= overlap.endOverlap));
    }
}
