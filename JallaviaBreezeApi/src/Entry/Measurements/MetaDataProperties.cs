using System.Text;
using System.Xml;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Entry.Measurements;

/// <summary>
/// The metadata of a measurement (camera, scan and processing values by name), kept in the
/// "metadata" element of measurement.xml as one property element per value.
/// </summary>
public partial class MetaDataProperties : MetaDictionary
{
    /// <summary>
    /// Adds the property elements of a metadata node; a value read twice keeps the last one.
    /// </summary>
    public void Parse(XmlNode node)
    {
        foreach (var property in node.GetNodeList("property"))
        {
            Add(property.GetName()!, property.InnerText);
        }
    }

    public void WriteMetadataToXml(XmlNode root)
    {
        var metadata = root.AddElement("metadata");
        foreach (var (name, value) in _dictionary)
        {
            metadata.AddElement("property", value).SetAttribute("name", name);
        }
    }

    /// <summary>
    /// Null when the measurement has no integration time.
    /// </summary>
    public IntegrationTime? IntegrationTime() =>
        GetNumberNullIfMissing("IntegrationTime") is { } value ? new IntegrationTime((float)value) : null;

    /// <summary>
    /// The values as the lines of an ENVI header description.
    /// </summary>
    public string ToDescription()
    {
        var sb = new StringBuilder("\n");
        foreach (var (name, value) in _dictionary)
        {
            sb.Append("  ").Append(name).Append(" = ").Append(value).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Only a two-camera mode that joins both cameras counts; None, Primary and Secondary are single.
    /// </summary>
    public bool IsDualCamera() => GetValue("DualCameraMode", "None") is not ("None" or "Primary" or "Secondary");

    /// <summary>
    /// None and Single are single-camera modes; every other multi camera mode counts.
    /// </summary>
    public bool IsMultiCamera() => GetValue("MultiCameraMode", "None") is not ("None" or "Single");
}
