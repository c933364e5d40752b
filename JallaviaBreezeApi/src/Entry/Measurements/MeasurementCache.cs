/*
 * A shared cache of measurements keyed by Uid. It is created on first call to Instance and dropped
 * by ClearInstance, so the next Instance call starts with an empty cache.
 */
using System.Collections.Concurrent;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public class MeasurementCache
{
    private static MeasurementCache _instance;
    private readonly ConcurrentDictionary<string, Measurement> _dictionary = new();

    public static MeasurementCache Instance()
    {
        return _instance ?? (_instance = new MeasurementCache());
    }

    public static void ClearInstance()
    {
        if (_instance == null) return;
        _instance.Clear();
        _instance = null;
    }

    public Measurement Get(string uid)
    {
        // An unknown uid returns null.
        _dictionary.TryGetValue(uid, out var measurement);
        return measurement;
    }

    public void Add(Measurement measurement)
    {
        // The first measurement stored for a uid wins; later ones with the same uid are ignored.
        _dictionary.TryAdd(measurement.Uid, measurement);
    }

    public void Clear()
    {
        _dictionary.Clear();
    }
}
