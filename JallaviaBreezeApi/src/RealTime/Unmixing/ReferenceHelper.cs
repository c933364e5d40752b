/*
 * Two lookups into a non-empty float array sorted ascending. Each returns the index of the element
 * nearest a value from above or from below, or -1 when the value lies outside the first and last
 * elements.
 */
using SkiaSharp;
using OpenCvSharp;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;


public class ReferenceHelper
{
    public static int FindIndexFromNearestLargerValue(float[] data, float val)
    {
        float currentVal = 0;
        int rtn = -1;
        int count = 0;

        if (val < data[0] || val > data[data.Length - 1])
        {
            return -1;
        }

        for (int i = 0; i < data.Length; i++)
        {
            // Among elements at or above val the smallest difference wins, and an exact match
            // returns at once; because of <=, a later tie replaces an earlier one. For example,
            // data {1,3,5} with val 4 gives index 2.
            float diff = data[i] - val;

            if (diff == 0)
            {
                rtn = i;
                return rtn;
            }

            if (!(diff < 0))
            {
                if (count == 0)
                {
                    currentVal = data[i] - val;
                    count++;
                }


                if (diff <= currentVal)
                {
                    currentVal = diff;
                    rtn = i;
                }
            }
        }

        return rtn;
    }


    public static int FindIndexFromNearestSmallerValue(float[] data, float val)
    {
        float currentVal = 0;
        int rtn = -1;
        int count = 0;

        if (val < data[0] || val > data[data.Length - 1])
        {
            return -1;
        }

        for (int i = 0; i < data.Length; i++)
        {
            // Mirrors the larger search: with data {1,3,5} and val 4 the diffs are 3, 1 and -1,
            // which keep index 0 and then 1, so 1 is returned.
            float diff = val - data[i];

            if (diff == 0)
            {
                rtn = i;
                return rtn;
            }

            if (!(diff < 0))
            {
                if (count == 0)
                {
                    currentVal = val - data[i];
                    count++;
                }


                if (diff <= currentVal)
                {
                    currentVal = diff;
                    rtn = i;
                }
            }
        }

        return rtn;
    }
}
