using System.Collections.Concurrent;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// Reusable objects of one camera, one pool per segmentation id, so the objects found in each
/// line are not allocated again.
/// </summary>
public partial class SamplePool
{
    private static readonly ConcurrentDictionary<int, SamplePool> Instances = new();
    private readonly ConcurrentDictionary<string, IdentifiedObjectPool> _pools = new();

    public static SamplePool Instance(int cameraId) => Instances.GetOrAdd(cameraId, _ => new SamplePool());

    /// <summary>
    /// Drops the pools of every camera, e.g. when a workflow is loaded again.
    /// </summary>
    public static void ClearInstance() => Instances.Clear();

    public IdentifiedObjectPool Get(string segmentationId) =>
        _pools.GetOrAdd(segmentationId, _ => new IdentifiedObjectPool());

    public class IdentifiedObjectPool
    {
        private readonly ConcurrentBag<IdentifiedObject> _objects = new();

        /// <summary>
        /// A returned object emptied for the id, or a new one.
        /// </summary>
        public IdentifiedObject Get(int id)
        {
            if (_objects.TryTake(out var obj))
            {
                obj.Reset(id);
                return obj;
            }
            return new IdentifiedObject(id);
        }

        public void Return(IdentifiedObject obj) => _objects.Add(obj);
    }
}
