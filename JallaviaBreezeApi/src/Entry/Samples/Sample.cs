/*
 * Represents a sample in a segmentation tree. Each node keeps its identifiers, path settings,
 * variable values, descriptor results and child samples. A tree is read from a measurement's XML
 * by the recursive constructor and written back by WriteXml. Alternatively, a node can be reset in
 * place with Clear and filled from a spatial object. The traversal helpers pick nodes by depth,
 * where depth 0 is the root. Lookups such as Root, GetIndex and GetSegmentationLevel follow the
 * Parent links, which AddChild keeps in step with the child list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using static Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Samples;

public class Sample : ObjectWithChildrenAndParent<Sample, Sample>
{
    public SampleIdentifierProperties IdProperties = new();
    public string SegmentationId;
    /// <summary>
    /// Extra XML attributes that are written back unchanged; Clear can set this to null, which
    /// WriteXml checks for.
    /// </summary>
    private Dictionary<string, string> Attributes = new();

    private readonly List<Sample> _childList = new(10);
    public DescriptorHolder DescriptorHolder { get; } = new();
    public readonly SamplePath SamplePath = new();
    public SampleValues SampleValues = new();
    public PredictionObject PredictionObjectOnSample;
    public long FrameNumber { get; set; }

    public long StartLine { get; set; }
    public long EndLine { get; set; }

    public override sealed Sample Parent { get; set; }

    public ISpatialObject SpatialObject { get; set; }

    public long Index { get; set; }

    public override IList<Sample> ChildList => _childList;

    public bool IsRoot => Parent == null;

    public Measurement Measurement { get; set; }

    public SpatialObjectGrid SampleGrid { get; internal set; }

    public Sample(ISpatialObject? spatialObject = null)
    {
        SpatialObject = spatialObject;
    }

    public Sample(string segmentationId)
    {
        SegmentationId = segmentationId;
    }

    public Sample(Measurement measurement, XmlNode node, Sample parent)
    {
        Measurement = measurement;
        Parent = parent;
        RtWorkflow workflow = measurement.Workflow;
        IdentifierList identifiers = workflow.Identifiers;

        // The segmentation attribute becomes SegmentationId and every other attribute is kept
        // verbatim, so WriteXml can reproduce it.
        for (int i = 0; i < node.Attributes.Count; i++)
        {
            XmlNode xmlNode = node.Attributes.Item(i);

            if (xmlNode.Name.Equals(@"segmentation"))
            {
                SegmentationId = xmlNode.Value;
            }
            else
            {
                Attributes.Add(xmlNode.Name, xmlNode.Value);
            }
        }

        // Child elements are matched by local name, and names that are not listed here are
        // ignored. The parsers read identifiers and variables against the measurement's workflow.
        foreach (XmlNode childNode in node.ChildNodes)
        {
            string? name = childNode.LocalName;

            if (name.Equals(@"identifiers"))
            {
                IdProperties.ParseIdentifiers(identifiers, childNode);
            }
            else if (name.Equals(@"id"))
            {
            }
            else if (name.Equals(@"settings"))
            {
                SamplePath.Parse(childNode);
            }
            else if (name.Equals(@"variables"))
            {
                SampleVariableValueParser.ParseVariables(workflow.FactorHolder, childNode, this);
            }
            else if (name.Equals(@"descriptors"))
            {
                DescriptorHolder.ParseResults(childNode);
            }
            else if (name.Equals(@"samples"))
            {
                foreach (XmlNode cNode in childNode.ChildNodes)
                {
                    if (cNode.LocalName.Equals(@"sample"))
                    {
                        // Recurses with the same measurement; AddChild sets this sample as parent
                        // and gives the child its Index.
                        AddChild(new Sample(measurement, cNode, this));
                    }
                }
            }
        }
    }

    public void WriteXml(XmlElement samplesNode, RtWorkflow workflow)
    {
        XmlElement sampleNode = samplesNode.AddElement(@"sample");

        if (SegmentationId != null)
        {
            sampleNode.SetAttribute(@"segmentation", SegmentationId);
        }

        if (Attributes != null)
        {
            foreach (KeyValuePair<string, string> entry in Attributes)
            {
                sampleNode.SetAttribute(entry.Key, entry.Value);
            }
        }

        XmlElement identifiersNode = sampleNode.AddElement(@"identifiers");

        // Identifier values are written in the workflow's identifier order, each tagged with its
        // name.
        for (int i = 0; i < workflow.Identifiers.List.Count; i++)
        {
            IdentifierList.Identifier identifier = workflow.Identifiers.List[i];
            XmlElement idNode = identifiersNode.AddElement(@"id", IdProperties.GetValue(identifier));
            idNode.SetAttribute("name", identifier.Name);
        }

        XmlElement settingsNode = sampleNode.AddElement(@"settings");
        SamplePath.Save(settingsNode);

        SampleVariableValueParser.CreateSampleVariablesNode(sampleNode, this, workflow);

        XmlElement descriptorsNode = sampleNode.AddElement(@"descriptors");
        DescriptorHolder.WriteResults(descriptorsNode);

        // Each child gets its own samples element. The constructor reads every samples element it
        // finds, so this still round-trips.
        for (int i = 0; i < ChildList.Count; i++)
        {
            XmlElement childNodesEven = sampleNode.AddElement(@"samples");
            ChildList[i].WriteXml(childNodesEven, workflow);
        }
    }

    public void Clear(ISpatialObject spatialObject, long frameNumber, string segmentationId,
        Dictionary<string, string>? attributes = null)
    {
        SpatialObject = spatialObject;

        SegmentationId = segmentationId;
        Attributes = attributes;
        FrameNumber = frameNumber;

        RtRectangle boundingBox = spatialObject.BoundingBox;
        // For example, frameNumber 100 with box Y=5 and Height=10 gives StartLine 105 and EndLine
        // 115, where EndLine is exclusive.
        StartLine = frameNumber + boundingBox.Y;
        EndLine = StartLine + boundingBox.Height;

        // Resets the node for reuse. The child list is emptied without touching the children, and
        // Parent and Measurement are detached so the node becomes a root.
        _childList.Clear();
        IdProperties.Clear();
        SampleValues.Clear();
        DescriptorHolder.Clear();
        
        SamplePath.SetAverageProfiles(null);
        Parent = null;
        Measurement = null;
    }

    public Sample AddChild(Sample sample)
    {
        sample.Parent = this;
        _childList.Add(sample);
        // Index is 1-based: the first child added gets 1, the next 2.
        sample.Index = _childList.Count;

        return sample;
    }

    public Sample this[int i] => _childList[i];

    public Sample GetChild(int i) => _childList[i];

    public void ForEverySample(Action<Sample> action)
    {
        // Pre-order, depth-first: a node is visited before any of its descendants.
        action(this);

        for (int i = 0; i < ChildList.Count; i++)
        {
            ChildList[i].ForEverySample(action);
        }
    }

    public void ForEachSample(int segmentationLevel, bool includeChildObjects, Action<Sample, bool> action)
    {
        ForEachSampleAtDepth(this, 0, segmentationLevel, includeChildObjects, action);
    }

    private static void ForEachSampleAtDepth(Sample sample, int currentDepth, int segmentationLevel,
        bool includeChildObjects, Action<Sample, bool> action)
    {
        // The bool passed to the action is true only for nodes below the requested level, that is,
        // child objects.
        if (currentDepth >= segmentationLevel)
        {
            action(sample, currentDepth > segmentationLevel);
        }

        // Below the requested level, recursion continues only when includeChildObjects is set. For
        // example, with level 1 and no child objects, only the root's direct children are visited.
        if (currentDepth < segmentationLevel | includeChildObjects)
        {
            for (int i = 0; i < sample.ChildList.Count; i++)
            {
                ForEachSampleAtDepth(sample.ChildList[i], currentDepth + 1, segmentationLevel, includeChildObjects,
                    action);
            }
        }
    }

    public Sample Root()
    {
        Sample sample = this;

        // Follows Parent links until a node has none; a node that is already a root returns
        // itself.
        while (true)
        {
            Sample parent = sample.Parent;

            if (parent == null || sample.IsRoot)
            {
                return sample;
            }

            sample = parent;
        }
    }

    public override string ToString()
    {
        // The label comes from the root's measurement. It uses the first workflow identifier, then
        // the first category factor, then the measurement's own text. Without a measurement it
        // uses the default object text.
        Measurement m = Root().Measurement;

        if (m != null)
        {
            RtWorkflow w = m.Workflow;

            IdentifierList.Identifier idProp = w.Identifiers.List.FirstOrDefault();

            if (idProp != null)
            {
                return idProp.Value(this);
            }

            CategoryFactor? factor = w.CategoryFactors.FirstOrDefault();
            return factor != null ? factor.GetStringValue(this) : m.ToString();
        }

        return base.ToString();
    }

    /// <summary>
    /// For each value sample value in this object,
    /// set it to the corresponding value in the other 
    /// object only if it is missing in this object
    /// </summary>
    /// <param name="other"></param>
    public void SetValuesIfMissing(Sample other)
    {
        SampleValues.SetValuesIfMissing(other.SampleValues);

        IdProperties.SetValuesIfMissing(other.IdProperties);
    }

    /// <summary>
    /// The same other sample is applied to this node and every descendant, and only values that are
    /// missing are filled in.
    /// </summary>
    public void SetValuesRecursive(Sample other)
    {
        SetValuesIfMissing(other);

        foreach (Sample sample in ChildList)
        {
            sample.SetValuesRecursive(other);
        }
    }

    public bool Contains(Sample other)
    {
        return SamplePath.Contains(other.SamplePath);
    }

    /// <summary>
    /// Counts earlier samples with the given segmentation id. It looks at this sample's earlier
    /// siblings and at the children of every parent that comes before this sample's parent. For
    /// example, if parent A has two matching children and this sample follows one matching sibling
    /// under B, the result is 3. A sample without a parent gets 0.
    /// </summary>
    public int GetIndex(string segId)
    {
        int index = 0;

        Sample p = Parent;

        if (p != null)
        {
            Sample parentParent = p.Parent;

            if (null != parentParent)
            {
                for (int i = 0; i < parentParent.ChildList.Count; i++)
                {
                    Sample firstParent = parentParent.ChildList[i];

                    if (firstParent == p)
                    {
                        break;
                    }

                    for (int j = 0; j < firstParent.ChildList.Count; j++)
                    {
                        Sample theSample = firstParent.ChildList[j];

                        if (segId.Equals(theSample.SegmentationId))
                        {
                            index++;
                        }
                    }
                }
            }

            for (int i = 0; i < p.ChildList.Count; i++)
            {
                Sample sample = p.ChildList[i];

                if (sample == this)
                {
                    break;
                }

                if (segId.Equals(sample.SegmentationId))
                {
                    index++;
                }
            }
        }

        return index;
    }

    /// <summary>
    /// Counts the steps up to the root, so the root is level 0 and its children are level 1.
    /// </summary>
    public int GetSegmentationLevel()
    {
        int level = 0;
        Sample current = this;

        while (null != current && !current.IsRoot)
        {
            level++;
            current = current.Parent;
        }

        return level;
    }

    public List<Sample> GetSamples(string uid)
    {
        List<Sample> samples = new();
        // Level 0 with child objects included visits the root and every descendant.
        ForEachSample(0, true, (sample, _) =>
        {
            if (uid.Equals(sample.SegmentationId))
            {
                samples.Add(sample);
            }
        });
        return samples;
    }

    public void CleanUp(bool complete = true)
    {
        SamplePath.CleanUp();

        // A complete cleanup also drops the spatial object and recursively cleans and detaches all
        // children; otherwise only the path data is cleaned.
        if (complete)
        {
            SpatialObject = null;

            for (int i = 0; i < ChildList.Count; i++)
            {
                ChildList[i].CleanUp();
            }

            ChildList.Clear();
        }
    }
}
