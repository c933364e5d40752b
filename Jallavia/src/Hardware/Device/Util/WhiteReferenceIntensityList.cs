/*
 * Loads pairs of band and intensity from a reference target file and gives the intensity for any
 * wavelength by linear interpolation between neighbouring bands. The constructor finds the first
 * line that is mostly digits, then reads either delimited pairs or a count followed by a block of
 * bands and a block of intensities. Interpolate expects the list to be in ascending band order and
 * returns the end values for wavelengths outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Hardware.Device.Util;

public class WhiteReferenceIntensityList
{
    private readonly string? _file;
    private readonly List<BandIntensity> list = new();

    /// <summary>
    /// With no file the list is empty, and Interpolate then returns each wavelength unchanged.
    /// </summary>
    public WhiteReferenceIntensityList()
    {
    }

    public WhiteReferenceIntensityList(string file)
    {
        if (!File.Exists(file))
        {
            throw new Exception("Reference target file does not exist: " + file);
        }

        _file = file;
        var lines = File.ReadAllLines(file);
        var lineWithFirstData = GetFirstLineWithData(lines);
        var firstLine = lines[lineWithFirstData];
        var delimiter = GetDelimiter(firstLine);
        // No delimiter means the first data line holds a count N, followed by N band lines and
        // then N intensity lines.
        if (delimiter == null)
        {
            var numberOfLines = int.Parse(firstLine);
            for (var i = 1; i <= numberOfLines; i++)
            {
                // Band i is paired with the line N further down, e.g. with N = 3 the bands are on
                // the next three lines and their intensities on the three after them.
                list.Add(BandIntensity.FromZalneTia(lines[lineWithFirstData + i], lines[lineWithFirstData + i + numberOfLines]));
            }
        }
        else
        {
            for (var i = lineWithFirstData; i < lines.Length; i++)
            {
                var split = lines[i].Split(delimiter);
                // Lines that do not split into exactly two parts, such as trailing text, are
                // skipped.
                if (split.Length == 2)
                {
                    list.Add(BandIntensity.FromZalneTia(split[0], split[1]));
                }
            }
        }
    }

    /// <summary>
    /// Returns the index of the first line whose trimmed text is more than half digits; an empty
    /// line gives 0/0, a NaN that fails the test.
    /// </summary>
    private static int GetFirstLineWithData(string[] lines)
    {
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            var number = 0;
            foreach (var c in line.ToCharArray())
            {
                if(char.IsDigit(c))
                {
                    number++;
                }
            }

            // For example 400;0.95 has 6 digits in 8 characters, which is 0.75, so it counts as
            // data, while a text header has none.
            if (number / (double) line.Length > .5)
            {
                return i;
            }
        }

        throw new Exception("No data found in reflectance target calibration file");
    }

    private static string? GetDelimiter(string firstLine)
    {
        if (firstLine.Contains(';'))
        {
            // Wavelength;Intensity
            return ";";
        }

        // A comma counts as the delimiter only if the line also has a period.
        if (firstLine.Contains(',') && firstLine.Contains('.'))
        {
            // Wavelength,Intensity
            return ",";
        }

        // No delimiter, return null
        return null;
    }

    public List<BandIntensity> List => list;

    public string? FilePath => _file;

    public RtReferenceTarget GetReferenceTarget(string wavelength)
    {
        return new RtReferenceTarget(Interpolate(wavelength.Split(";")), _file);
    }

    public float[] Interpolate(string[] names)
    {
        var interpolated = new float[names.Length];
        for (var i = 0; i < names.Length; i++)
        {
            // Parsed with the invariant culture, so a period is the decimal separator whatever the
            // machine settings.
            if (!float.TryParse(names[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var name))
            {
                throw new Exception("Invalid wavelength name " + names[i] + " for selected reflectance target");
            }

            interpolated[i] = Interpolate(name);
        }

        return interpolated;
    }

    /// <summary>
    /// Finds the first band above the wavelength and interpolates from the band before it; below
    /// the first band that band's intensity is returned, and above the last band the last
    /// intensity.
    /// </summary>
    private float Interpolate(float number)
    {
        if (list.Count == 0)
        {
            return number;
        }

        for (var i = 0; i < list.Count; i++)
        {
            var curBand = list[i].Band;
            // A wavelength equal to a band is handled by the next band, and interpolating to it
            // gives that band's own intensity.
            if (curBand > number)
            {
                var curIntensity = list[i].Intensity;
                if (i > 0)
                {
                    var prevBand = list[i - 1].Band;
                    var prevIntensity = list[i - 1].Intensity;
                    // Equal or descending neighbouring bands are not interpolated and give the
                    // higher entry's intensity, which avoids dividing by zero.
                    if (curBand > prevBand)
                    {
                        return Interpolate(prevBand, curBand, prevIntensity, curIntensity, number);
                    }
                }

                return curIntensity;
            }
        }

        return list[^1].Intensity;
    }

    private static float Interpolate(float x1, float x2, float y1, float y2, float x)
    {
        var slope = (y2 - y1) / (x2 - x1);
        var constant = y1;
        
        // For bands 400 at 0.9 and 500 at 0.8, wavelength 450 gives a slope of -0.001 and 0.9 -
        // 0.05 = 0.85.
        return slope * (x - x1) + constant;
    }

    public record BandIntensity(int Band, float Intensity)
    {
        public static BandIntensity FromZalneTia(string bandStr, string valueStr)
        {
            var intensity = DataFormat.ToNumberFloat(valueStr);
            // Values above 1 are read as percentages, so 95 becomes 0.95; exactly 1 is kept as a
            // fraction.
            if (intensity > 1)
            {
                // Percent
                intensity *= .01f;
            }

            return new BandIntensity(DataFormat.ToNumberInt(bandStr), intensity);
        }
    }
}
