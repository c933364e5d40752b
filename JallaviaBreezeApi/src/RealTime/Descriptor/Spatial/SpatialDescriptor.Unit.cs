using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;

public partial class SpatialDescriptor
{
    /// <summary>
    /// The factor that turns a resolution into metres: the resolution is in the workflow's unit
    /// (mm, cm, dm or m; mm when it has none). Depth registrations before version 1 always stored
    /// it in mm.
    /// </summary>
    public static double GetSiFactor(string? unit, int version)
    {
        if (version < 1)
        {
            return 0.001;
        }
        return unit?.Trim().ToLowerInvariant() switch
        {
            "m" => 1,
            "dm" => 0.1,
            "cm" => 0.01,
            _ => 0.001
        };
    }

    /// <summary>
    /// A spatial measure of an object in the units of its resolution; expressions name it by its
    /// upper-cased name, e.g. AREA.
    /// </summary>
    public sealed class Unit
    {
        public static readonly Unit Area = new("Area", o => o.Count * o.Resolution * o.Resolution);
        public static readonly Unit Width = new("Width", o => o.Width * o.Resolution);
        public static readonly Unit Height = new("Height", o => o.Height * o.Resolution);

        public static IList<Unit> Values { get; } = [Area, Width, Height];

        private readonly Func<ISpatialObject, float> _value;

        private Unit(string name, Func<ISpatialObject, float> value)
        {
            Name = name;
            _value = value;
        }

        public string Name { get; }

        public float GetValue(ISpatialObject spatialObject) => _value(spatialObject);

        public override string ToString() => Name;
    }
}
