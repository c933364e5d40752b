namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// The outlines of an object, the outer border first; an object merged from several parts
    /// keeps the outlines of each.
    /// </summary>
    public class RtPathList
    {
        private static readonly RtPixelList Empty = new([], 0);
        private readonly List<RtPixelList> _paths = new();

        /// <summary>
        /// The outer border; an empty list when no border was traced.
        /// </summary>
        public RtPixelList First => _paths.Count > 0 ? _paths[0] : Empty;

        public int Count => _paths.Count;

        public RtPixelList this[int index] => _paths[index];

        public void Add(RtPixelList path) => _paths.Add(path);

        public void Add(RtPathList paths) => _paths.AddRange(paths._paths);

        public void Clear() => _paths.Clear();
    }
}
