/*
 * Splits the plane into numbered areas using quadratic curves, each fitted through three points.
 * GetArea tests a point as above or under every curve and matches that pattern against all 2^n
 * above/under combinations. Those combinations are built on the first GetArea call and kept in
 * _areaChecks. Curves come from an RtModel or from Add, and each needs its fit computed before
 * lookup.
 */
using System;
using System.Collections.Generic;
using static Jallavia.Breeze.Api.RealTime.RtModelParameters;

namespace Jallavia.Breeze.Api.Util.Arc;

public class CurveAreas
{
    public List<CurveClass> List { get; } = new();
    /// <summary>
    /// One entry per above/under pattern, in the order SetAreaChecksRecursive produces them; an
    /// entry's position is the area number GetArea returns.
    /// </summary>
    private readonly List<bool[]> _areaChecks = [];

    #region classes

    public class CurvePoint
    {
        public float x, y;

        public CurvePoint(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString()
        {
            return $"{RtDataFormat.ToString(x, 3)}, {RtDataFormat.ToString(y, 3)}";
        }
    }

    public class CurveClass
    {
        public CurvePoint p1;
        public CurvePoint p2;
        public CurvePoint p3;
        /// <summary>
        /// Coefficients in ascending power: constant, linear, quadratic. After the float
        /// constructor this stays null until DoPolyfit runs, and Is, IsAbove and IsUnder need it
        /// set.
        /// </summary>
        public double[] polyfit;

        public CurveClass(float p1x, float p1y, float p2x, float p2y, float p3x, float p3y)
        {
            p1 = new CurvePoint(p1x, p1y);
            p2 = new CurvePoint(p2x, p2y);
            p3 = new CurvePoint(p3x, p3y);
        }

        public CurveClass(RtModuleSetup rtModuleSetup)
        {
            // Each of p1, p2 and p3 must be a vector of at least two floats, x then y.
            float[] p1 = rtModuleSetup.GetVectorFloat("p1");
            this.p1 = new CurvePoint(p1[0], p1[1]);

            float[] p2 = rtModuleSetup.GetVectorFloat("p2");
            this.p2 = new CurvePoint(p2[0], p2[1]);

            float[] p3 = rtModuleSetup.GetVectorFloat("p3");
            this.p3 = new CurvePoint(p3[0], p3[1]);

            DoPolyfit();
        }

        public void DoPolyfit()
        {
            polyfit = Polyfit.Perform(new double[] { p1.x, p2.x, p3.x }, new double[] { p1.y, p2.y, p3.y }, 2);
        }

        public bool Is(float x, float y, bool above)
        {
            if (above)
            {
                return IsAbove(x, y);
            }

            return IsUnder(x, y);
        }

        public bool IsAbove(float x, float y)
        {
            double yValue = polyfit[0] + x * polyfit[1] + polyfit[2] * x * x;
            return y >= yValue;
        }

        public bool IsUnder(float x, float y)
        {
            double yValue = polyfit[0] + x * polyfit[1] + polyfit[2] * x * x;
            // Strict less-than, so a point exactly on the curve counts as above, never under.
            return y < yValue;
        }

        public override string ToString()
        {
            return $"Curve ({p1}, {p2}, {p3})";
        }
    }

    #endregion

    public CurveAreas()
    {
    }

    public CurveAreas(RtModel rtModel)
    {
        // Curve modules are named curve1 to curveN; a missing curves scalar gives 0 and leaves the
        // list empty.
        int nCurves = rtModel.GetModule("Base").GetScalarInt("curves", 0);

        for (int i = 1; i <= nCurves; i++)
        {
            List.Add(new CurveClass(rtModel.GetModule("curve" + i)));
        }
    }

    public void Add(CurveClass curve)
    {
        List.Add(curve);
    }

    public void DoPolyfit()
    {
        foreach (CurveClass curve in List)
        {
            curve.DoPolyfit();
        }
    }

    public int GetArea(float x, float y)
    {
        int nCurveParts = List.Count;

        if (nCurveParts > 0)
        {
            if (_areaChecks.Count == 0)
            {
                bool[] sides = new bool[nCurveParts];
                SetAreaChecksRecursive(0, sides);
            }

            for (int a = 0; a < _areaChecks.Count; a++)
            {
                bool[] areaCheck = _areaChecks[a];
                bool match = true;

                for (int j = 0; j < areaCheck.Length; j++)
                {
                    if (!List[j].Is(x, y, areaCheck[j]))
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return a;
                }
            }
        }

        // Reached with no curves or when no pattern matches; this 0 is the same value as the
        // all-above area.
        return 0;
    }

    private void SetAreaChecksRecursive(int index, bool[] sides)
    {
        if (index == List.Count)
        {
            _areaChecks.Add((bool[])sides.Clone());
            return;
        }

        // True is tried before false, so with two curves the patterns are [T,T], [T,F], [F,T],
        // [F,F], numbering areas 0 to 3; a point above curve 1 and under curve 2 gets area 1.
        sides[index] = true;
        SetAreaChecksRecursive(index + 1, sides);
        sides[index] = false;
        SetAreaChecksRecursive(index + 1, sides);
    }
}
