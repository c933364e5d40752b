/*
 * Represents one measurement folder. It holds identity, settings, metadata, comments, descriptors,
 * the depth registration and the sample tree, loaded from and saved to "<BaseName>.xml" in Folder.
 * It also gives lazy access to the raw data and to the white and dark reference files beside it.
 * The constructors cover three cases: a new folder, an external ENVI file, or loading an existing
 * XML. Save needs Workflow to be set. CleanUp drops the cached file objects and the sample tree;
 * the lazy getters reload the files on their next access.
 */
using System;
using System.IO;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public class Measurement : DataEntry
{
    /// <summary>
    /// BaseName and Ext build every file name. The defaults give measurement.xml, measurement.raw
    /// and whiteref_/darkref_measurement.raw.
    /// </summary>
    public String BaseName { get; set; } = "measurement";
    public String Ext { get; set; } = "raw";
    public readonly SettingsXmlProperties Properties = new("settings");
    private readonly DescriptorHolder _descriptorHolder = new();
    private RawFile _rawFile;
    private readonly CommentList _commentList = new();
    private WhiteReference _whiteReference;
    private DarkReference _darkReference;
    public MetaDataProperties MetaDataProperties { get; } = new();

    /// <summary>
    /// Every other constructor chains here, so each measurement starts with an empty root sample
    /// that points back to it.
    /// </summary>
    public Measurement(RtWorkflow workflow)
    {
        Workflow = workflow;
        ReplaceRootSample(new Sample((ISpatialObject)null));
    }

    public Measurement(RtWorkflow workflow, string folder) : this(workflow)
    {
        // OutputFolder equals Folder, so prediction output is written beside the data.
        OutputFolder = Folder = folder;
        EntryData = new EntryData(new DirectoryInfo(Folder).Name, workflow);
    }

    /// <summary>
    /// For an external ENVI file, the name comes from the file's base name, and OutputFolder
    /// changes only when one is given.
    /// </summary>
    public Measurement(RtWorkflow workflow, string folder, string baseName, string ext, string outputFolder) : this(workflow)
    {
        OutputFolder = Folder = folder;
        BaseName = baseName;
        Ext = ext;
        EntryData = new EntryData(baseName, workflow);
        External = true;
        if (outputFolder != null) OutputFolder = outputFolder;
    }

    /// <summary>
    /// Loads an existing folder. XmlFile still uses the default BaseName, so this reads
    /// Folder/measurement.xml. The entry name comes from the folder name.
    /// </summary>
    public Measurement(String folder, RtWorkflow workflow) : this(workflow)
    {
        OutputFolder = Folder = folder;
        var nodeList = XmlParserHelper.ParseXmlNodeListFromFile(XmlFile);
        var node = XmlParserHelper.ParseXmlRoot(nodeList, new[] { "measurement", "sample" });
        EntryData = new EntryData(node, new DirectoryInfo(Folder).Name);

        var loadProperties = false;
        foreach (XmlNode childNode in node.ChildNodes)
        {
            var localName = childNode.LocalName;
            if (localName.Equals("metadata"))
            {
                MetaDataProperties.Parse(childNode);
            }
            else if (localName.Equals("samples"))
            {
                var sampleNodeList = XmlParserHelper.GetNodeList(childNode, "sample");
                // With several sample nodes, each new Sample receives the current RootSample and
                // then replaces it; the first receives the empty sample made by the base
                // constructor. With no sample nodes, that empty sample stays.
                if (sampleNodeList.Count > 1)
                {
                    foreach (var childNode2 in sampleNodeList)
                        RootSample = new Sample(this, childNode2, RootSample);
                }
                else if (sampleNodeList.Count == 1)
                {
                    ReplaceRootSample(new Sample(this, sampleNodeList[0], null));
                }
            }
            else if (localName.Equals("comments"))
            {
                _commentList.ParseComments(childNode);
            }
            else if (localName.Equals("settings"))
            {
                Properties.SetRootProperty(childNode);
                // Tells EnsureThatSettingsExists whether a settings element was present.
                loadProperties = true;
            }
            else if (localName.Equals("descriptors"))
            {
                _descriptorHolder.ParseResults(childNode);
            }
            else if (localName.Equals("depth"))
            {
                // Without a depth element CoreReg stays null, and Save then writes no depth
                // element.
                CoreReg = new CoreReg(childNode);
            }
        }

        Properties.EnsureThatSettingsExists(node, loadProperties);
    }

    public override string Uid => EntryData.Uid;

    public DescriptorHolder Descriptors => _descriptorHolder;

    public bool External { get; }

    public EntryData EntryData { get; }

    /// <summary>
    /// Writes the sections in a fixed order. Workflow must not be null, because its AnalyseList is
    /// used. The directory is created first so that a new folder can be saved.
    /// </summary>
    public void Save()
    {
        // Create and save measurement.xml
        var doc = new XmlDocument();
        var root = XmlParserHelper.AddRoot("measurement", doc);
        EntryData.WriteXmlAttributes(root, "Measurement");
        MetaDataProperties.WriteMetadataToXml(root);
        _commentList.AddComments(root);
        Properties.AddProperties(doc, root);
        CoreReg?.WriteXml(root);

        var variables = XmlParserHelper.AddElement(root, "variables");
        Workflow.AnalyseList.SaveCategories(variables);

        _descriptorHolder.WriteResults(XmlParserHelper.AddElement(root, "descriptors"));
        var samples = XmlParserHelper.AddElement(root, "samples");
        RootSample?.WriteXml(samples, Workflow);

        Directory.CreateDirectory(Path.GetDirectoryName(XmlFile));
        XmlParserHelper.Save(XmlFile, doc);
    }

    public void SetApplyChangedNeeded(bool changed)
    {
        Properties.SetPropertyBool("changed", changed);
    }

    /// <summary>
    /// Returns without changes when there is no white reference or it has no quality data. Keys "4"
    /// and "5" both receive the maximum value.
    /// </summary>
    public void PerformMeasurementDescriptors(RtFramesAndRefs frameAndRefs)
    {
        var whiteReference = frameAndRefs.WhiteReference;
        if (whiteReference?.Quality == null) return;
        var maxValue = whiteReference.Quality.MaxValues.Max;
        _descriptorHolder["4"] = maxValue;
        _descriptorHolder["5"] = maxValue;
        var cleansingError = whiteReference.Quality.StdErrLinesMaxPercent;
        _descriptorHolder["6"] = cleansingError;
    }

    /// <summary>
    /// A null sample throws on the back-reference assignment.
    /// </summary>
    public void ReplaceRootSample(Sample rootSample)
    {
        RootSample = rootSample;
        RootSample.Measurement = this;
    }

    public override string Name => EntryData.Name;

    public override string ToString()
    {
        return Name;
    }

    public string XmlFile => Path.Combine(Folder, BaseName + ".xml");

    public string Folder { get; set; }

    public string OutputFolder { get; set; }

    public Group Group => Workflow.GetGroup(this);

    /// <summary>
    /// Creation errors are swallowed and null is returned. The field stays null, so the next access
    /// tries again.
    /// </summary>
    public RawFile RawFile
    {
        get
        {
            if (_rawFile == null)
                try
                {
                    _rawFile = new RawFile(Path.Combine(Folder, BaseName + "." + Ext));
                }
                catch
                {
                    // ignored
                }

            return _rawFile;
        }
        set => _rawFile = value;
    }

    /// <summary>
    /// Parsed again on every access, and null when there is no raw file.
    /// </summary>
    public ZalneTiaHeader ZalneTiaHeader
    {
        get
        {
            var f = RawFile;
            return f != null ? ZalneTiaHeader.Parse(f.ReadRawHeader()) : null;
        }
    }

    /// <summary>
    /// Loaded from whiteref_&lt;BaseName&gt;.&lt;Ext&gt;. While that file is absent, this returns
    /// null and checks the disk again on each access.
    /// </summary>
    public WhiteReference WhiteReference
    {
        get
        {
            // ReSharper disable once InvertIf
            if (_whiteReference == null)
            {
                var f = Path.Combine(Folder, "whiteref_" + BaseName + "." + Ext);
                if (File.Exists(f)) _whiteReference = new WhiteReference(new RawFile(f));
            }

            return _whiteReference;
        }
        set => _whiteReference = value;
    }

    public CoreReg CoreReg { get; init; }

    public DarkReference DarkReference
    {
        get
        {
            // ReSharper disable once InvertIf
            if (_darkReference == null)
            {
                var f = Path.Combine(Folder, "darkref_" + BaseName + "." + Ext);
                if (File.Exists(f)) _darkReference = new DarkReference(new RawFile(f), this);
            }

            return _darkReference;
        }
        set => _darkReference = value;
    }

    public PredictionRawFile PredictionRawFile => new(Path.Combine(OutputFolder, BaseName + "_prediction.raw"));

    public Sample RootSample { get; set; }

    /// <summary>
    /// Reading WhiteReference and DarkReference can load reference files from disk.
    /// </summary>
    public RtFramePredictor.ReferenceTypeEnum ReferenceType()
    {
        var hasWhiteReference = (WhiteReference != null);
        var hasDarkReference = (DarkReference != null);
        if (hasWhiteReference && hasDarkReference) return RtFramePredictor.ReferenceTypeEnum.Both;
        if (hasWhiteReference) return RtFramePredictor.ReferenceTypeEnum.OnlyWhite;
        return hasDarkReference ? RtFramePredictor.ReferenceTypeEnum.OnlyDark : RtFramePredictor.ReferenceTypeEnum.None;
    }

    public bool HasReferences => !ReferenceType().Equals(RtFramePredictor.ReferenceTypeEnum.None);

    public bool HasBothReferences => ReferenceType().Equals(RtFramePredictor.ReferenceTypeEnum.Both);

    /// <summary>
    /// True only when the raw file object exists and its file is still on disk.
    /// </summary>
    public bool HasData()
    {
        return RawFile != null && File.Exists(RawFile.File);
    }

    public RtWorkflow Workflow { get; set; }

    /// <summary>
    /// The workspace root is four directory levels above Folder; the path is null when there are
    /// fewer ancestors.
    /// </summary>
    public WorkspacePath WorkspacePath => new(new DirectoryInfo(Folder).Parent?.Parent?.Parent?.Parent?.FullName);

    /// <summary>
    /// Tries the jpg, then the png, then measurement_raw.png, which ignores BaseName. If none
    /// exists, it returns the png path anyway.
    /// </summary>
    public string ThumbnailFile()
    {
        var jpgFile = ThumbnailJpgFile;
        if (File.Exists(jpgFile)) return jpgFile;
        var pngFile = ThumbnailPngFile;
        if (File.Exists(pngFile)) return pngFile;
        var rawPngFile = Path.Combine(Folder, "measurement_raw.png");
        return File.Exists(rawPngFile) ? rawPngFile : pngFile;
    }

    public string ThumbnailJpgFile => Path.Combine(Folder, BaseName + ".jpg");

    public string ThumbnailPngFile => Path.Combine(Folder, BaseName + ".png");

    /// <summary>
    /// Deletes the prediction raw and header files in OutputFolder, ignoring errors.
    /// </summary>
    public void DeleteResultFiles()
    {
        TryDeleteFile(PredictionRawFile.File);
        TryDeleteFile(PredictionRawFile.HeaderFile);
    }

    private static void TryDeleteFile(string file)
    {
        if (!File.Exists(file)) return;
        try
        {
            File.Delete(file);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Releases the cached files and the sample tree. A later Save writes an empty samples element.
    /// </summary>
    public void CleanUp()
    {
        _rawFile?.CleanUp();
        _rawFile = null;
        _whiteReference?.CleanUp();
        _whiteReference = null;
        _darkReference?.CleanUp();
        _darkReference = null;
        RootSample?.CleanUp();
        RootSample = null;
    }
}
