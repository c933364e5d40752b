using System.Xml;
using Google.Protobuf;
using NLog;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Runtime.Workspace.Settings;

/// <summary>
/// Converts the sample tree of a measurement.xml to the protobuf Sample message. Read per sample
/// element: the "segmentation" attribute; identifiers/id (name attribute, text); settings/path
/// (type "edge" or "hole", point elements with x and y) and settings/average (';'-separated
/// values); variables/variable (name, id, a qualitative child with className and id or a
/// quantitative child with unit and value); descriptors/descriptor (id, value); samples/sample.
/// </summary>
public static class SettingsMigrate
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Writes the root sample of the file to protoFile, by default the XML's path with ".pb"; a
    /// file that is already there is left as it is.
    /// </summary>
    public static void MigrateXmlToProto(string xmlFile, string? protoFile)
    {
        protoFile ??= Path.ChangeExtension(xmlFile, ".pb");
        if (File.Exists(protoFile))
        {
            return;
        }

        var root = XmlParserHelper.ParseXmlRootFromFile(xmlFile, ["measurement", "sample"]);
        var sampleNode = root.Name == "sample" ? root : root.GetNodeList("samples").SelectMany(n => n.GetNodeList("sample")).FirstOrDefault();
        using var stream = File.Create(protoFile);
        (sampleNode == null ? new Sample() : ToSample(sampleNode)).WriteTo(stream);
        Logger.Info($"Migrated {xmlFile} to {protoFile}");
    }

    private static Sample ToSample(XmlNode node)
    {
        var sample = new Sample { Segmentation = node.GetIntAttribute("segmentation") };
        foreach (XmlNode child in node.ChildNodes)
        {
            switch (child.Name)
            {
                case "identifiers":
                    sample.Identifiers.Add(child.GetNodeList("id").Select(id => new Sample.Types.Identifier { Name = id.GetName() ?? "", Value = id.InnerText }));
                    break;
                case "settings":
                    sample.Paths.Add(child.GetNodeList("path").Select(ToPath));
                    sample.Averages.Add(child.GetNodeList("average")
                        .SelectMany(average => average.InnerText.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        .Select(value => value.ToNumberFloat()));
                    break;
                case "variables":
                    sample.Variables.Add(child.GetNodeList("variable").Select(ToVariable));
                    break;
                case "descriptors":
                    sample.Descriptors.Add(child.GetNodeList("descriptor").Select(descriptor =>
                        new Sample.Types.DescriptorData { Id = descriptor.GetIntAttribute("id"), Value = (float)descriptor.GetDoubleAttribute("value") }));
                    break;
                case "samples":
                    sample.Samples.Add(child.GetNodeList("sample").Select(ToSample));
                    break;
            }
        }

        return sample;
    }

    private static Sample.Types.Path ToPath(XmlNode node)
    {
        var path = new Sample.Types.Path { Type = node.GetAttribute("type") == "hole" ? Sample.Types.Path.Types.Type.Hole : Sample.Types.Path.Types.Type.Edge };
        path.Points.Add(node.GetNodeList("point").Select(point =>
            new Sample.Types.Path.Types.Point { X = point.GetIntAttribute("x"), Y = point.GetIntAttribute("y") }));
        return path;
    }

    private static Sample.Types.Variable ToVariable(XmlNode node)
    {
        var variable = new Sample.Types.Variable { Name = node.GetName() ?? "", Id = node.GetIntAttribute("id") };
        if (node.GetNodeList("qualitative").FirstOrDefault() is { } qualitative)
        {
            variable.Qualitative = new Sample.Types.Variable.Types.Qualitative { ClassName = qualitative.GetAttribute("className") ?? "", Id = qualitative.GetIntAttribute("id") };
        }

        if (node.GetNodeList("quantitative").FirstOrDefault() is { } quantitative)
        {
            variable.Quantitative = new Sample.Types.Variable.Types.Quantitative { Unit = quantitative.GetAttribute("unit") ?? "", Value = (float)quantitative.GetDoubleAttribute("value") };
        }

        return variable;
    }
}
