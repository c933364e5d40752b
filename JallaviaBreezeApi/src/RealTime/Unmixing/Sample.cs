namespace Jallavia.Breeze.Api.RealTime.Unmixing;

/// <summary>
/// The parts of a spectrum a model compares: wavelength regions from the model's setup, turned
/// into band ranges of the camera's bands.
/// </summary>
public static class Sample
{
    /// <summary>
    /// Regions from the vector prefix + "regions" (start and stop wavelength, pair after pair); no
    /// vector means no regions, i.e. the whole spectrum.
    /// </summary>
    public static List<WavelengthRegion> ParseRegions(RtModelParameters.RtModuleSetup setup, string prefix)
    {
        var regions = new List<WavelengthRegion>();
        if (!setup.HasVector(prefix + "regions"))
        {
            return regions;
        }
        var values = setup.GetVectorFloat(prefix + "regions");
        for (int i = 0; i + 1 < values.Length; i += 2)
        {
            regions.Add(new WavelengthRegion(values[i], values[i + 1]));
        }
        return regions;
    }

    /// <summary>
    /// The bands (indices into the ascending wavelengths) inside each region, limits included;
    /// without regions one range over all bands. Regions holding no band are left out.
    /// </summary>
    public static List<BandRegion> WavelengthStartEnd(List<WavelengthRegion> regions, float[] wavelengths)
    {
        if (regions.Count == 0)
        {
            return [new BandRegion(0, wavelengths.Length - 1)];
        }

        var bandRegions = new List<BandRegion>();
        foreach (var region in regions)
        {
            int start = Array.FindIndex(wavelengths, w => w >= region.Start);
            int stop = Array.FindLastIndex(wavelengths, w => w <= region.Stop);
            if (start >= 0 && stop >= start)
            {
                bandRegions.Add(new BandRegion(start, stop));
            }
        }
        return bandRegions;
    }

    /// <summary>
    /// The wavelengths of the bands in the ranges, range after range.
    /// </summary>
    public static float[] WavelengthCrop(List<BandRegion> regions, float[] wavelengths) =>
        regions.SelectMany(r => wavelengths[r.Start..(r.Stop + 1)]).ToArray();

    public record WavelengthRegion(float Start, float Stop);

    /// <summary>
    /// Band indices, Stop included.
    /// </summary>
    public record BandRegion(int Start, int Stop);
}
