/*
 * Holds one named reference spectrum, meaning matching wavelength and value arrays, built from a
 * two-line text file, from model setup entries, or from given arrays. The overlap, range and
 * min/max helpers read the first and last wavelengths as the bounds, so they expect ascending
 * wavelengths. Interpolate and InterpolateInside move the spectrum onto a sample's wavelength grid
 * through an IResampler and then replace both arrays with that grid. ReadFiles builds the paths
 * and Read turns each path into a Reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Util;
using se.jallavia.breeze.common.realtime.unmixing;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;

public class Reference
{
    public string Name { get; }

    public float[] Wavelength;
    public Vector<float> Data;

    public Reference(string file)
    {
        Name = Path.GetFileNameWithoutExtension(file);
        var lines = File.ReadAllLines(file);
        // Line one holds the wavelengths and line two the values, both separated by semicolons.
        // Column 0 is skipped, so "x;460;470" yields two wavelengths, and line two needs at least
        // as many fields as line one.
        var wls = lines[0].Split(";");
        var inteReferences = lines[1].Split(";");
        int legth = wls.Length - 1;
        Wavelength = new float[legth];
        // The starting value of 1 is overwritten for every index by the loop below.
        Data = Vector<float>.Build.Dense(legth, 1);
        for (int i = 1; i < wls.Length; i++)
        {
            string wl = wls[i].Trim();
            string ref2 = inteReferences[i].Trim();
            double number = RtDataFormat.ToNumber(wl);
            var ref2Number = RtDataFormat.ToNumber(ref2);
            Wavelength[i - 1] = (float)number;
            Data[i - 1] = (float)ref2Number;
        }
    }

    public Reference(RtModelParameters.RtModuleSetup endMember)
    {
        Name = endMember.GetString("name");
        Wavelength = endMember.GetVectorFloat("wavelength");
        Data = Vector<float>.Build.Dense(endMember.GetVectorFloat("vector"));
    }
    
    public Reference(RtModelParameters.RtModuleSetup endMember, string notFeature)
    {
        Name = notFeature;
        // The prefix goes in front of both keys, so a prefix "bg" reads "bgwavelength" and
        // "bgvector".
        Wavelength = endMember.GetVectorFloat(notFeature + "wavelength");
        Data = Vector<float>.Build.Dense(endMember.GetVectorFloat(notFeature + "vector"));
    }

    public Reference(float[] wavelength, Vector<float> data)
    {
        Wavelength = wavelength;
        Data = data;
    }

    public bool Inside(float[] sampleWl)
    {
        // Tests for an overlap, not containment. A reference covering 400 to 1000 against a sample
        // covering 460 to 980 returns true.
        return Wavelength[^1] >= sampleWl[0] && Wavelength[0] <= sampleWl[^1];
    }

    public void Interpolate(float[] sampleWl, IResampler resampler)
    {
        // Resamples using the old Wavelength, so the grid can only be swapped afterwards.
        Data = Vector<float>.Build.Dense(resampler.TryResample(Data.ToArray(), Wavelength, sampleWl));
        Wavelength = sampleWl;
    }

    public void InterpolateInside(float[] sampleWl, IResampler resampler)
    {
        // Only the points inside the sample's bounds go to the resampler.
        var (x, y) = DataInside(sampleWl);
        Data = Vector<float>.Build.Dense(resampler.TryResample(y.ToArray(), x, sampleWl));
        Wavelength = sampleWl;
    }

    public (float[], Vector<float>) DataInside(float[] sampleWl)
    {
        float min = sampleWl[0];
        float max = sampleWl[^1];
        List<float> x = new List<float>();
        List<float> y = new List<float>();
        for (int i = 0; i < Wavelength.Length; i++)
        {
            // Both bounds are inclusive.
            if (Wavelength[i] >= min && Wavelength[i] <= max)
            {
                x.Add(Wavelength[i]);
                y.Add(Data[i]);
            }
        }

        return (x.ToArray(), Vector<float>.Build.Dense(y.ToArray()));
    }

    public int ClosestIndex(float value)
    {
        int index = 0;
        float dif = float.MaxValue;
        for (int i = 0; i < Wavelength.Length; i++)
        {
            float diff = Math.Abs(Wavelength[i] - value);
            // The strict comparison keeps the first index on a tie, and an empty Wavelength gives
            // 0.
            if (diff < dif)
            {
                index = i;
                dif = diff;
            }
        }

        return index;
    }

    public override string ToString()
    {
        return Name;
    }

    public float Min()
    {
        return Wavelength[0];
    }

    public float Max()
    {
        return Wavelength[^1];
    }

    public static List<string> ReadFiles(string folder, string[] endMemberList)
    {
        List<string> files = new List<string>();
        for (var i = 0; i < endMemberList.Length; i++)
        {
            // Each name becomes folder/name.txt.
            files.Add(Path.Combine(folder, endMemberList[i] + ".txt"));
        }

        return files;
    }

    /// <summary>
    /// Reads reference file.
    /// </summary>
    public static List<Reference> Read(List<string> files)
    {
        List<Reference> references = new List<Reference>();
        foreach (string file in files)
        {
            references.Add(new Reference(file));
        }

        return references;
    }

    public void CleanUp()
    {
        // After this, Inside, Min, Max and the interpolation methods can no longer be used on this
        // instance.
        Wavelength = null;
        Data = null;
    }
}
