/*
 * Holds a depth registration: an ordered list of lines, each with an ordered list of typed areas.
 * It is read from a "depth" XML element and written back to one. Reading goes from CoreReg to its
 * lines to the areas of each line. Writing follows the same path: CoreReg adds "depth", each line
 * adds "line", and each area adds "area" through CoreType.WriteXml before setting its own
 * attributes. GetEndDepth walks the areas in order to turn a start depth into an end depth.
 * GetMaxEndDepth reads each measurement file of the given groups with the light DepthMeasurement
 * reader and keeps the largest end depth.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Measurements;

/// <summary>
/// Holds the depth registration of one measurement, together with the reading, writing and
/// depth-walking logic described on its nested types.
/// </summary>
public class CoreReg
{
    /// <summary>
    /// List order matters, because GetEndDepth applies the areas line by line in this order.
    /// </summary>
    public List<CoreLine> Lines = [];
    public readonly int LineWidth;
    public readonly string Direction;
    public readonly int Version;

    /// <summary>
    /// New registrations get Version 1, but a parsed element with no "version" attribute gets 0.
    /// GetMaxEndDepth passes the version to SpatialDescriptor.GetSiFactor, so the default matters
    /// there.
    /// </summary>
    public CoreReg(int lineWidth = 50, string direction = "Vertical")
    {
        LineWidth = lineWidth;
        Direction = direction;
        Version = 1;
    }

    public CoreReg(XmlNode item)
    {
        LineWidth = XmlParserHelper.GetIntAttribute(item, "width", 50);
        Direction = XmlParserHelper.GetAttribute(item, "direction", "Vertical");
        // A missing "version" attribute reads as 0, not the 1 that the other constructor sets.
        Version = XmlParserHelper.GetIntAttribute(item, "version", 0);
        var nodeList = XmlParserHelper.GetNodeList(item, "line");
        foreach (var node in nodeList)
            Lines.Add(new CoreLine(node));
    }

    /// <summary>
    /// Writes every attribute that CoreReg(XmlNode) reads, version included, so a saved
    /// registration reloads with the same values.
    /// </summary>
    public void WriteXml(XmlElement node)
    {
        var depth = XmlParserHelper.AddElement(node, "depth");
        XmlParserHelper.SetAttribute(depth, "width", LineWidth);
        XmlParserHelper.SetAttribute(depth, "direction", Direction);
        XmlParserHelper.SetAttribute(depth, "version", Version);
        foreach (var line in Lines)
            line.WriteXml(depth);
    }

    /// <summary>
    /// Starts from 0.0, so the result is 0 when no file has a depth element or when every end depth
    /// is below 0. Example: Resolution 2, SI factor f and startDepth 10 give a start of 20·f, which
    /// GetEndDepth then extends.
    /// </summary>
    public static double GetMaxEndDepth(List<Group> groups)
    {
        var maxEndDepth = 0.0;
        foreach (var group in groups)
        {
            foreach (var filePath in group.GetMeasurementXmlFiles())
            {
                var entry = new DepthMeasurement(filePath);
                // Files with no "depth" element leave CoreReg null and are skipped.
                if (entry.CoreReg != null)
                {
                    var fileVersion = entry.CoreReg.Version;
                    // DepthMeasurement is built with a null workflow, so spatialUnit is null here.
                    var spatialUnit = entry.Workflow?.DefaultUnit;
                    var siFactor = SpatialDescriptor.GetSiFactor(spatialUnit, fileVersion);
                    // A missing Resolution counts as 1, so only the SI factor scales the start
                    // depth.
                    var resolution = entry.MetaDataProperties.GetNumber("Resolution", 1) * siFactor;
                    var startDepth = entry.Properties.GetPropertyNumber("logging/startDepth", 0) * resolution;
                    var endDepth = entry.CoreReg.GetEndDepth(startDepth);
                    maxEndDepth = Math.Max(maxEndDepth, endDepth);
                }
            }
        }

        return maxEndDepth;
    }

    /// <summary>
    /// Runs a depth through every area, line by line. CompArea must be matched before CoreArea
    /// because it derives from it; Ruble and Loss areas are CoreAreas and add their Length.
    /// Example: start 20, then a CoreArea from 0 to 30 gives 50, then a CompArea with Number 3 and
    /// StepLength 2.5 gives 57.5. A TrueDepth of 100 then sets 100, and any later areas add to 100.
    /// </summary>
    public double GetEndDepth(double actualDepth)
    {
        foreach (var coreLine in Lines)
        {
            foreach (var area in coreLine.Areas)
            {
                switch (area)
                {
                    case CompArea area2:
                        actualDepth += area2.Number * area2.StepLength;
                        break;
                    case CoreArea area2:
                        actualDepth += area2.Length;
                        break;
                    case TrueDepth area2:
                        actualDepth = area2.Depth;
                        break;
                }
            }
        }

        return actualDepth;
    }

    public class CoreLine
    {
        public readonly List<CoreType> Areas = [];
        /// <summary>
        /// Line index written as the "position" attribute.
        /// </summary>
        public int Position;

        public CoreLine(int position)
        {
            Position = position;
        }

        public CoreLine(XmlNode node)
        {
            // Areas is still empty here, so a missing "position" reads as 0.
            Position = XmlParserHelper.GetIntAttribute(node, "position", Areas.Count);
            var nodeList = XmlParserHelper.GetNodeList(node, "area");
            foreach (var anode in nodeList)
            {
                // DepthMode.Core is given as the fallback for the parsed "type" attribute.
                var type = EnumUtil.ToEnum<DepthMode>(XmlParserHelper.GetAttribute(anode, "type"), DepthMode.Core);
                switch (type)
                {
                    // These three modes share CoreArea and keep their own mode, so each is written
                    // back with its own type name.
                    case DepthMode.Core:
                    case DepthMode.Ruble:
                    case DepthMode.Loss:
                        Areas.Add(new CoreArea(type, this, anode));
                        break;
                    case DepthMode.Comp:
                        Areas.Add(new CompArea(this, anode));
                        break;
                    case DepthMode.True:
                        Areas.Add(new TrueDepth(this, anode));
                        break;
                }
            }
        }

        public void WriteXml(XmlElement node)
        {
            var line = XmlParserHelper.AddElement(node, "line");
            XmlParserHelper.SetAttribute(line, "position", Position);
            foreach (var area in Areas)
                area.WriteXml(line);
        }
    }

    /// <summary>
    /// Base of every area. It keeps its mode and a reference back to the owning line.
    /// </summary>
    public abstract class CoreType
    {
        public DepthMode Mode;
        public CoreLine Line;

        protected CoreType(DepthMode mode, CoreLine line)
        {
            Mode = mode;
            Line = line;
        }

        /// <summary>
        /// Writes the mode's enum name as "type", which CoreLine(XmlNode) parses back. Subclasses
        /// add their attributes to the returned element.
        /// </summary>
        public virtual XmlElement WriteXml(XmlElement node)
        {
            var area = XmlParserHelper.AddElement(node, "area");
            area.SetAttribute("type", Mode.ToString());
            return area;
        }
    }

    public class CoreArea : CoreType
    {
        public int End;
        public int Start;

        public CoreArea(DepthMode type, CoreLine line, int start, int end) : base(type, line)
        {
            Start = start;
            End = end;
        }

        public CoreArea(DepthMode type, CoreLine line, XmlNode aitem) : base(type, line)
        {
            // "start" and "end" are read with no default supplied.
            Start = XmlParserHelper.GetIntAttribute(aitem, "start");
            End = XmlParserHelper.GetIntAttribute(aitem, "end");
        }

        public override XmlElement WriteXml(XmlElement node)
        {
            var area = base.WriteXml(node);
            XmlParserHelper.SetAttribute(area, "start", Start);
            XmlParserHelper.SetAttribute(area, "end", End);
            return area;
        }

        /// <summary>
        /// Negative when End is below Start, and GetEndDepth then lowers the depth by that amount.
        /// </summary>
        public int Length => End - Start;
    }

    /// <summary>
    /// Inherits Start and End, but GetEndDepth advances by Number × StepLength instead of Length.
    /// Depth and Gap are only stored and written here.
    /// </summary>
    public class CompArea : CoreArea
    {
        public double Depth;
        public double Gap;
        public int Number;
        public double StepLength;

        public CompArea(CoreLine line, int start, int end, double depth, int number, double stepLength, double gap) : base(DepthMode.Comp, line, start, end)
        {
            Depth = depth;
            Number = number;
            StepLength = stepLength;
            Gap = gap;
        }

        public CompArea(CoreLine line, XmlNode aitem) : base(DepthMode.Comp, line, aitem)
        {
            Depth = XmlParserHelper.GetDoubleAttribute(aitem, "depth");
            Number = XmlParserHelper.GetIntAttribute(aitem, "number");
            StepLength = XmlParserHelper.GetDoubleAttribute(aitem, "stepLength");
            Gap = XmlParserHelper.GetDoubleAttribute(aitem, "gap");
        }

        public override XmlElement WriteXml(XmlElement node)
        {
            var area = base.WriteXml(node);
            XmlParserHelper.SetAttribute(area, "depth", Depth);
            XmlParserHelper.SetAttribute(area, "number", Number);
            XmlParserHelper.SetAttribute(area, "stepLength", StepLength);
            XmlParserHelper.SetAttribute(area, "gap", Gap);
            return area;
        }
    }

    /// <summary>
    /// Sets the running depth in GetEndDepth to the absolute Depth, discarding what came before.
    /// </summary>
    public class TrueDepth : CoreType
    {
        public double Depth;
        /// <summary>
        /// This per-area position is separate from CoreLine.Position.
        /// </summary>
        public int Position;

        public TrueDepth(CoreLine line, double depth, int position = 0) : base(DepthMode.True, line)
        {
            Position = position;
            Depth = depth;
        }

        public TrueDepth(CoreLine line, XmlNode aitem) : base(DepthMode.True, line)
        {
            Position = XmlParserHelper.GetIntAttribute(aitem, "position");
            Depth = XmlParserHelper.GetDoubleAttribute(aitem, "depth");
        }

        public override XmlElement WriteXml(XmlElement node)
        {
            var area = base.WriteXml(node);
            XmlParserHelper.SetAttribute(area, "position", Position);
            XmlParserHelper.SetAttribute(area, "depth", Depth);
            return area;
        }
    }

    /// <summary>
    /// A light reader that loads only metadata, settings and depth registration, enough for
    /// GetMaxEndDepth. Workflow is null here, so the depth takes the default unit.
    /// </summary>
    public class DepthMeasurement : Measurement
    {
        /// <summary>
        /// Only the metadata, settings and depth children are read; every other child of the root
        /// is ignored.
        /// </summary>
        public DepthMeasurement(string xmlFile) : base(null)
        {
            var nodeList = XmlParserHelper.ParseXmlNodeListFromFile(xmlFile);
            // The root may be either a "measurement" or a "sample" element.
            var node = XmlParserHelper.ParseXmlRoot(nodeList, new[] { "measurement", "sample" });
            var childNodes = node.ChildNodes;
            foreach (XmlNode childNode in childNodes)
            {
                var localName = childNode.LocalName;
                if (localName.Equals("metadata"))
                {
                    MetaDataProperties.Parse(childNode);
                }
                else if (localName.Equals("settings"))
                {
                    Properties.SetRootProperty(childNode);
                }
                else if (localName.Equals("depth"))
                {
                    CoreReg = new CoreReg(childNode);
                }
            }
        }
    }

    /// <summary>
    /// Enum names are written as the "type" attribute, so renaming a member changes the file
    /// format.
    /// </summary>
    public enum DepthMode
    {
        Core,
        True,
        Ruble,
        Loss,
        Comp
    }
}
