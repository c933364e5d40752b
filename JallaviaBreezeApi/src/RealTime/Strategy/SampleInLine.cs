namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// Per pixel of a line: whether a sample is there.
/// </summary>
public class SampleInLine
{
    public SampleInLine(int size)
    {
        Values = new bool[size];
    }

    public bool[] Values { get; private set; }

    public int Size => Values.Length;

    public bool this[int i]
    {
        get => Values[i];
        set => Values[i] = value;
    }

    /// <summary>
    /// Sizes the line to the given pixels with none marked.
    /// </summary>
    public void UpdateSizeAndReset(int size)
    {
        if (Values.Length != size)
        {
            Values = new bool[size];
        }
        else
        {
            Array.Clear(Values);
        }
    }

    public void SetAll(bool value) => Array.Fill(Values, value);
}
