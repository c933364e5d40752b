using System;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Usgs;

/// <summary>
/// Least-squares fit of a pixel's continuum-removed feature (y) against a reference feature (x),
/// y = a + b * x, and the band depth of the fitted feature.
/// </summary>
public static class DataFitter
{
    /// <summary>
    /// Returns R² of the fit and its (a, b); a constant x or y gives R² 0.
    /// </summary>
    public static (float, (float, float)) CalculateRSquare(Vector<float> reference, Vector<float> observed)
    {
        int n = reference.Count;
        float mx = 0, my = 0;
        for (int i = 0; i < n; i++)
        {
            mx += reference[i];
            my += observed[i];
        }

        mx /= n;
        my /= n;
        float sxx = 0, syy = 0, sxy = 0;
        for (int i = 0; i < n; i++)
        {
            float dx = reference[i] - mx;
            float dy = observed[i] - my;
            sxx += dx * dx;
            syy += dy * dy;
            sxy += dx * dy;
        }

        if (sxx == 0 || syy == 0)
        {
            return (0, (0, 0));
        }

        float b = sxy / sxx;
        return (sxy * sxy / (sxx * syy), (my - b * mx, b));
    }

    public static Vector<float> ScaleDataUsingLinearRegression(Vector<float> data, (float, float) fit) =>
        data * fit.Item2 + fit.Item1;

    /// <summary>
    /// 1 minus the vertex of the parabola through the band furthest from 1 and its two neighbours,
    /// so an absorption gives a positive depth and a peak a negative one; at either end the band
    /// itself is used.
    /// </summary>
    public static float CalculateMinimumDepthAfterQuadraticFitting(Vector<float> continuumRemoved,
        float[] wavelength, RtUsgsModuleHolder.UsgsManager usgsManager)
    {
        int m = 0;
        for (int i = 1; i < continuumRemoved.Count; i++)
        {
            if (Math.Abs(1 - continuumRemoved[i]) > Math.Abs(1 - continuumRemoved[m]))
                m = i;
        }

        float y1 = continuumRemoved[m];
        if (m == 0 || m == continuumRemoved.Count - 1)
        {
            return 1 - y1;
        }

        // Wavelengths relative to the middle band keep the squares small.
        float u0 = wavelength[m - 1] - wavelength[m];
        float u2 = wavelength[m + 1] - wavelength[m];
        float f01 = (y1 - continuumRemoved[m - 1]) / -u0;
        float f12 = (continuumRemoved[m + 1] - y1) / u2;
        float a = (f12 - f01) / (u2 - u0);
        if (a == 0)
        {
            return 1 - y1;
        }

        float b = f01 - a * u0;
        return 1 - (y1 - b * b / (4 * a));
    }
}
