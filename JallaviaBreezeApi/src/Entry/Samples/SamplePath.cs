using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// The outlines a user drew for a sample and the average spectrum kept for it, read from and
/// written to the sample's "settings" element: one "path" element per outline with its points
/// as "x,y" pairs separated by spaces, and an "averageprofile" element with the band values.
/// </summary>
public class SamplePath
{
    private float[]? _averageProfile;

    public List<List<SKPoint>> Paths { get; } = [];

    public float[]? GetAverageProfile() => _averageProfile;

    public void SetAverageProfiles(float[]? profile)
    {
        _averageProfile = profile;
    }

    /// <summary>
    /// The average spectrum as a one-pixel frame with a band per value; null when there is none.
    /// </summary>
    public RtFrame? CreateRtFrameFromProfile(BandNames bandNames)
    {
        if (_averageProfile == null) return null;
        var frame = new RtFrame(new BandCount(_averageProfile.Length), new LineWidth(1), bandNames, 1);
        var matrix = frame.GetMatrix(0);
        for (var band = 0; band < _averageProfile.Length; band++)
        {
            matrix[band, 0] = _averageProfile[band];
        }
        return frame;
    }

    /// <summary>
    /// True when every point of the other's outlines lies inside one of these outlines.
    /// </summary>
    public bool Contains(SamplePath other)
    {
        var outlines = Paths.Select(CreateGraphicsPath).ToList();
        return other.Paths.SelectMany(p => p).All(point => outlines.Any(o => o.Contains(point.X, point.Y)));
    }

    public void CleanUp()
    {
        Paths.Clear();
        _averageProfile = null;
    }

    public void Parse(XmlNode settingsNode)
    {
        foreach (var pathNode in settingsNode.GetNodeList("path"))
        {
            Paths.Add(pathNode.InnerText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(','))
                .Select(xy => new SKPoint(xy[0].ToNumberFloat(), xy[1].ToNumberFloat())).ToList());
        }

        var profile = settingsNode.GetNodeList("averageprofile").FirstOrDefault();
        if (profile != null)
        {
            _averageProfile = profile.InnerText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => v.ToNumberFloat()).ToArray();
        }
    }

    public void Save(XmlElement settingsNode)
    {
        foreach (var path in Paths)
        {
            settingsNode.AddElement("path", string.Join(" ", path.Select(p =>
                p.X.ToString(CultureInfo.InvariantCulture) + "," + p.Y.ToString(CultureInfo.InvariantCulture))));
        }

        if (_averageProfile != null)
        {
            settingsNode.AddElement("averageprofile", string.Join(" ", _averageProfile.Select(v => v.ToString(CultureInfo.InvariantCulture))));
        }
    }

    /// <summary>
    /// The outline as a closed polygon.
    /// </summary>
    public static SKPath CreateGraphicsPath(List<SKPoint> path)
    {
        var graphicsPath = new SKPath();
        graphicsPath.AddPoly(path.ToArray(), true);
        return graphicsPath;
    }

    /// <summary>
    /// The pixels whose centres lie inside the outline, row by row.
    /// </summary>
    public static List<SKPointI> GetShapePixels(SKPath path)
    {
        var pixels = new List<SKPointI>();
        var bounds = path.Bounds;
        for (var y = (int)MathF.Floor(bounds.Top); y < (int)MathF.Ceiling(bounds.Bottom); y++)
        for (var x = (int)MathF.Floor(bounds.Left); x < (int)MathF.Ceiling(bounds.Right); x++)
        {
            if (path.Contains(x + 0.5f, y + 0.5f)) pixels.Add(new SKPointI(x, y));
        }
        return pixels;
    }
}
