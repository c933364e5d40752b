using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// The measurement settings read from the first "measurement" element of BreezeProperties.xml.
/// Values the file does not give keep their current values (the defaults at first), and values set
/// at run time stay until the file changes.
/// </summary>
public class MeasurementSettings : IMeasurementSettings
{
    private readonly string? _filePath;
    private DateTime _modification;

    /// <summary>
    /// Defaults only, without a file; Reload does nothing.
    /// </summary>
    public MeasurementSettings(bool usePipelineRateKeeper)
    {
        UsePipelineRateKeeper = usePipelineRateKeeper;
    }

    public MeasurementSettings(string filePath)
    {
        _filePath = filePath;
        Reload();
    }

    /// <summary>
    /// Lines are sent at the camera rate instead of as soon as they are predicted.
    /// </summary>
    public bool UsePipelineRateKeeper { get; private set; } = true;

    /// <summary>
    /// Frames the prediction queue holds before it overflows.
    /// </summary>
    public int RuntimeQueueSize { get; private set; } = 100;

    /// <summary>
    /// How long a reference stays valid; zero means it never becomes outdated.
    /// </summary>
    public TimeSpan DarkReferenceValid { get; set; } = TimeSpan.Zero;

    public TimeSpan WhiteReferenceValid { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// A white reference is corrected by the white intensity reference when there is one.
    /// </summary>
    public bool UseWhiteRefIntensity { get; set; } = true;

    public int? WhiteReferenceFrames { get; private set; } = 100;

    /// <summary>
    /// Reads the file again only when its last write time has changed.
    /// </summary>
    public void Reload()
    {
        if (_filePath == null || File.GetLastWriteTime(_filePath) == _modification)
        {
            return;
        }

        _modification = File.GetLastWriteTime(_filePath);
        var root = XmlParserHelper.ParseXmlRootFromFile(_filePath, ["root"]);
        var measurementNode = root.GetNodeList("measurement").FirstOrDefault();
        if (measurementNode != null)
        {
            foreach (XmlNode element in measurementNode.ChildNodes)
            {
                switch (element.Name)
                {
                    case "usePipelineRateKeeper":
                        UsePipelineRateKeeper = bool.Parse(element.InnerText);
                        break;
                    case "runtimeQueueSize":
                        RuntimeQueueSize = element.InnerText.ToNumberInt();
                        break;
                    case "darkReferenceValidTime":
                        DarkReferenceValid = TimeSpan.FromSeconds(element.InnerText.ToNumberInt());
                        break;
                    case "whiteReferenceValidTime":
                        WhiteReferenceValid = TimeSpan.FromSeconds(element.InnerText.ToNumberInt());
                        break;
                    case "useWhiteRefIntensity":
                        UseWhiteRefIntensity = bool.Parse(element.InnerText);
                        break;
                    case "whiteReferenceFrames":
                        WhiteReferenceFrames = element.InnerText.ToNumberInt();
                        break;
                }
            }
        }
    }
}
