/*
 * Loads a table of band numbers and reflectance intensities from a text file and interpolates
 * intensities for requested wavelengths. Parsing skips leading lines until more than half of a
 * trimmed line's characters are digits. It then reads either a count followed by two equal blocks
 * of band and intensity lines, or delimited two-column rows. Interpolation finds the first band
 * above the wavelength and linearly blends it with the band before. Wavelengths outside the table
 * clamp to the first or last intensity. An empty table returns the input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.HardwareSDK.Device.Util
{
    public class WhiteReferenceIntensityList
    {
        private readonly string _file;
        private readonly List<BandIntensity> list = new();

        /// <summary>
        /// Leaves the list empty and the path null. Interpolation on this instance then returns
        /// each wavelength itself.
        /// </summary>
        public WhiteReferenceIntensityList()
        {
        }

        public WhiteReferenceIntensityList(string file)
        {
            // Checks existence first, so a missing file fails with a message that includes the
            // path.
            if (!File.Exists(file))
                throw new Exception("Reference target file does not exist: " + file);
            _file = file;

            string[] lines = File.ReadAllLines(file);
            int firstLine = GetFirstLineWithData(lines);
            string firstLineStr = lines[firstLine];
            string delimiter = GetDelimiter(firstLineStr);
            // No delimiter means the count format: the first data line holds the number of
            // entries, N.
            if (delimiter == null)
            {
                int length = int.Parse(firstLineStr);

                for (int i = 1; i <= length; i++)
                {
                    // Band i is at offset i and its intensity at offset i + N. With lines "3",
                    // "400", "500", "600", "0.9", "0.8", "0.7", entry 1 pairs "400" with "0.9".
                    list.Add(BandIntensity.FromZalneTia(lines[firstLine + i], lines[firstLine + i + length]));
                }
            }
            else
            {
                for (int i = firstLine; i < lines.Length; i++)
                {
                    // Rows that do not split into exactly two tokens, such as trailing notes, are
                    // skipped.
                    string[] token = lines[i].Split(delimiter);
                    if (token.Length == 2)
                    {
                        list.Add(BandIntensity.FromZalneTia(token[0], token[1]));
                    }
                }
            }
        }

        private static int GetFirstLineWithData(string[] lines)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                int f = 0;
                foreach (char x in line.ToCharArray())
                {
                    if (char.IsDigit(x))
                    {
                        f++;
                    }
                }
                // An empty line gives 0/0, which is NaN, so it is skipped.
                // "Wavelength;Reflectance" has no digits, while "400;0.95" has 6 digits out of 8
                // characters and counts as data.
                if ((float)f / line.Length > 0.5f)
                    return i;
            }
            throw new Exception("No data found in reflectance target calibration file");
        }

        private static string GetDelimiter(string firstLine)
        {
            // A semicolon wins first. A comma counts only when a dot also appears on the line, so
            // a comma that could be a decimal mark is not taken as a separator.
            if (firstLine.Contains(';'))
                return ";";
            if (firstLine.Contains(',') && firstLine.Contains('.'))
                return ",";
            return null;
        }

        public List<BandIntensity> List
        {
            get { return list; }
        }

        public string FilePath
        {
            get { return _file; }
        }



        public record BandIntensity(int Band, float Intensity)
        {
            public static BandIntensity FromZalneTia(string bandStr, string valueStr)
            {
                float intensity = DataFormat.ToNumberFloat(valueStr);
                // Values above 1 are read as percentages, so 95 becomes 0.95.
                if (intensity > 1.0)
                    intensity = intensity * 0.01f;
                return new BandIntensity(DataFormat.ToNumberInt(bandStr), intensity);
            }
        }

        public RtReferenceTarget GetReferenceTarget(string wavelength)
        {
            // The wavelength string is split on semicolons, and each part becomes one interpolated
            // intensity. The file path is passed along with the result.
            return new RtReferenceTarget(Interpolate(wavelength.Split(";")), _file);
        }

        private static float Interpolate(float x1, float x2, float y1, float y2, float x)
        {
            float m = (y2 - y1) / (x2 - x1);
            float b = y1;
            // This is the line through the two points. Bands 400 and 500 with intensities 0.9 and
            // 0.8 give 0.85 at 450.
            return m * (x - x1) + b;
        }

        public float[] Interpolate(string[] names)
        {
            var wl = new float[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Parsing uses the invariant culture, so a dot is the decimal mark. A name that
                // does not parse aborts the whole call with an exception.
                if (!float.TryParse(names[i], NumberStyles.Any, CultureInfo.InvariantCulture,
                        out var value))
                    throw new Exception($"Invalid wavelength name {names[i]} for selected reflectance target");
                wl[i] = Interpolate(value);
            }
            return wl;
        }

        private float Interpolate(float number)
        {
            // With no table, the wavelength itself is returned as the value.
            if (list.Count == 0)
                return number;
            for (int i = 0; i < list.Count; i++)
            {
                int curBand = list[i].Band;
                // The first band above the input ends the scan. With bands in ascending order,
                // that band and the previous one bracket the input.
                if (curBand > number)
                {
                    float curIntensity = list[i].Intensity;
                    if (i > 0)
                    {
                        int prevBand = list[i - 1].Band;
                        float prevIntensity = list[i - 1].Intensity;
                        // Interpolates only if the previous band is strictly smaller; otherwise,
                        // including below the first band, it returns this band's intensity.
                        if (curBand > prevBand)
                        {
                            return Interpolate(prevBand, curBand, prevIntensity, curIntensity, number);
                        }
                    }
                    return curIntensity;
                }
            }
            // Past the last band, the last intensity is returned. A value equal to the last band
            // also lands here, because the scan needs a strictly greater band.
            return list[^1].Intensity;
        }


    }

}
