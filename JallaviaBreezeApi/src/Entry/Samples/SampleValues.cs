using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// The reference values of a sample by factor id: the lab value of a property, the class index
/// of a category.
/// </summary>
public class SampleValues
{
    private readonly Dictionary<string, float> _values = new();

    public IReadOnlyDictionary<string, float> Values => _values;

    /// <summary>
    /// Null when the sample has no value for the factor.
    /// </summary>
    public float? GetValue(Factor factor) => _values.TryGetValue(factor.Uid, out var value) ? value : null;

    public void SetValue(Factor factor, float value) => _values[factor.Uid] = value;

    public void SetValue(CategoryFactor factor, int classIndex) => _values[factor.Uid] = classIndex;

    public void Clear() => _values.Clear();

    public void SetValuesIfMissing(SampleValues other)
    {
        foreach (var (uid, value) in other._values)
        {
            _values.TryAdd(uid, value);
        }
    }
}
