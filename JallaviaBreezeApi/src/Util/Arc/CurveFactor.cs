/*
 * Maps zero-based area numbers to the index of the included category class that claims them. Each
 * class's ExtraInfo lists areas joined by '+'. Every token drops its first character and parses
 * the rest, so 'a2+a5' on a class at index 3 maps keys 1 and 4 to 3. A bad number or an area
 * claimed twice raises an exception naming the token.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Factors.Category;

namespace Jallavia.Breeze.Api.Util.Arc;

public class CurveFactor : Dictionary<int, int>
{
    public CurveFactor(CategoryFactor factor)
    {
        foreach (CatClass catClass in factor.Classes)
        {
            if (catClass.IsIncluded())
            {
                string extraInfo = catClass.ExtraInfo;
                if (extraInfo != null && extraInfo.Length > 0)
                {
                    int value = factor.GetClassIndex(catClass);
                    String[] areaToken = catClass.ExtraInfo.Split("+");

                    foreach (String s in areaToken)
                    {
                        try
                        {
                            extraInfo = s;
                            int key = RtDataFormat.ToNumberInt(extraInfo.Substring(1, (extraInfo.Length - 1)).Trim());
                            Add(key - 1, value);
                        }
                        catch (Exception e)
                        {
                            throw new Exception("Illegal area assignment: " + s + ", error: " + e.Message);
                        }
                    }
                }
            }
        }
    }
}
