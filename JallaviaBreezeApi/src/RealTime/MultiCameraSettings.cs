/*
 * Loads camera configuration for up to MaxCameras slots from an XML file and turns each camera
 * element into a typed settings object that carries a string argument dictionary.
 * MultiCameraSettings keeps the file path and the file's last write time, so Reload parses again
 * only when that time changes; LoadCameras fills the Settings array with one slot per
 * "cameras"/"camerasN" element. For each child element of a slot, CameraSettings matches the
 * element name to the Setting enum, creates the matching CameraSetting subclass and records which
 * kind the slot selects. The CameraSetting base constructor reads the shared timing, geometry and
 * file values itself. It passes every other child element to the subclass's ParseIntoArguments,
 * which copies only the names it knows into Arguments under its own key spelling.
 */
using Jallavia.Breeze.Api.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime;

public partial class MultiCameraSettings
{
    /// <summary>
    /// LoadCameras reads this as its loop bound on every call, while Settings takes its length from
    /// the value at construction, so changing it after an instance exists makes the loop bound and
    /// the array length differ.
    /// </summary>
    public static int MaxCameras = 10;
    /// <summary>
    /// One slot per camera, indexed by the zero-based camera id; a slot is null when the file has
    /// no matching element.
    /// </summary>
    public CameraSettings[] Settings = new CameraSettings[MaxCameras];
        
        
    /// <summary>
    /// Base folder handed to each CameraSetting for resolving wavelength file names; may be null.
    /// </summary>
    private readonly string _workspacePath;
    /// <summary>
    /// Null when the parameterless constructor is used, which turns Reload into a no-op.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Write time seen at the previous load; it starts at default(DateTime), which an existing
    /// file's write time does not equal, so the first Reload parses.
    /// </summary>
    private DateTime _modification;

    /// <summary>
    /// Leaves every slot null; slots can be filled later by passing an already parsed root node to
    /// LoadCameras.
    /// </summary>
    public MultiCameraSettings()
    {
    }

    /// <summary>
    /// Calls Reload, so constructing an instance reads and parses the file at once.
    /// </summary>
    public MultiCameraSettings(string filePath, string workspacePath = null)
    {
        _filePath = filePath;
        _workspacePath = workspacePath;
        Reload();
    }

    /// <summary>
    /// Returns this so calls can chain. The new write time is stored before parsing, so if parsing
    /// throws, a later Reload against the unchanged file returns early and keeps the old slots.
    /// </summary>
    public MultiCameraSettings Reload()
    {
        if (_filePath == null)
        {
            return this;
        }

        // A change that leaves the last write time the same is not noticed, and the file is not
        // parsed again.
        var modification = File.GetLastWriteTime(_filePath);
        if (modification == _modification)
        {
            return this;
        }

        _modification = modification;
        return LoadCameras(XmlParserHelper.ParseXmlRootFromFile(_filePath, new[] { "root" }));
    }
    /// <summary>
    /// Rebuilds every slot from the root. Slot 0 reads the first element named "cameras" and slot i
    /// reads "cameras" followed by i + 1, so slot 1 reads "cameras2" and slot 9 reads "cameras10";
    /// no slot reads "cameras1". A slot whose element is gone is set to null, so a reload also
    /// removes cameras deleted from the file, and further elements with the same name are ignored.
    /// </summary>
    public MultiCameraSettings LoadCameras(XmlNode rootNode)
    {
        for (var i = 0; i < MaxCameras; i++)
        {
            var nodes = XmlParserHelper.GetNodeList(rootNode, "cameras" + (i > 0 ? $"{i + 1}" : ""));
            if (nodes.Count > 0)
            {
                // The slot index becomes the CameraId argument of every camera in this slot.
                Settings[i] = new CameraSettings(nodes[0], _workspacePath, i);
            }
            else
            {
                Settings[i] = null;
            }
        }
        return this;
    }

    /// <summary>
    /// Each member name, compared without regard to case, is both a camera element name and a valid
    /// value of the "selected" attribute; None stands for a name that matches nothing, so renaming
    /// a member changes which XML names are accepted.
    /// </summary>
    public enum Setting
    {
        None,
        SpecSensor,
        InnoSpecCamera,
        ZalneTia,
        DetectionTechnology,
        JallaviaTest,
        Generic,
        Basler,
        RgbUsbCamera,
        UnispectralCamera,
        InnoSpecPhotonFocusCamera,
        IDSCamera,
        ResononAlliedVisionCamera,
        ResononBaslerCamera,
        CubertCamera,
        HaipCamera,
        QtechnologyCamera,
        DataServerCamera
    }
        
    /// <summary>
    /// Holds the recognized camera elements of one slot and the kind named by its "selected"
    /// attribute, which SelectedCamera resolves against the list.
    /// </summary>
    public class CameraSettings
    {
        /// <summary>
        /// Kept in document order; unknown elements are not added.
        /// </summary>
        private readonly List<CameraSetting> _cameras = [];
        public Setting SelectedCameraSetting { get; set; }
        /// <summary>
        /// Null when the selected kind is None or has no child element in this slot.
        /// </summary>
        public CameraSetting SelectedCamera => GetCamera(SelectedCameraSetting);
        public CameraSettings(){}
        /// <summary>
        /// cameraId is the zero-based slot index from LoadCameras.
        /// </summary>
        public CameraSettings(XmlNode node, string workspacePath, int cameraId)
        {
            // An attribute value that matches no enum name gives Setting.None.
            var camera = ParseSetting(XmlParserHelper.GetAttribute(node, "selected"));
            SelectedCameraSetting = camera;
            _cameras.Clear();
            // ChildNodes also yields text and comment nodes; their names "#text" and "#comment"
            // match no enum member, so ParseCamera returns null for them and they are skipped.
            foreach (XmlNode n in node.ChildNodes)
            {
                var c = ParseCamera(n, workspacePath);
                if (c != null)
                {
                    // Dictionary.Add throws if the key already exists, so no ParseIntoArguments
                    // table may produce "CameraId" or "CameraMode". The mode is read from the slot
                    // element rather than the camera element, so every camera in a slot gets the
                    // same value, defaulting to "".
                    c.Arguments.Add("CameraId", cameraId.ToString());
                    c.Arguments.Add("CameraMode", XmlParserHelper.GetAttribute(node, "mode", ""));
                    _cameras.Add(c);
                }
            }
        }

        /// <summary>
        /// Each subclass constructor runs the full base parsing, so exceptions from value parsing
        /// propagate out of here and abort the whole load. A name that parses to None or to no
        /// listed kind returns null, which the caller skips.
        /// </summary>
        private static CameraSetting ParseCamera(XmlNode node, string workspacePath) // can be null
        {
            var setting = ParseSetting(node.Name);
            switch (setting)
            {
                case Setting.ZalneTia:
                    return new ZalneTiaSetting(node, workspacePath);
                case Setting.InnoSpecCamera:
                    return new InnoSpecCameraSetting(node, workspacePath);
                case Setting.JallaviaTest:
                    return new JallaviaTestSetting(node, workspacePath);
                case Setting.SpecSensor:
                    return new SpecSensorSetting(node, workspacePath);
                case Setting.Generic:
                    return new GenericSetting(node, workspacePath);
                case Setting.Basler:
                    return new BaslerSetting(node, workspacePath);
                case Setting.DetectionTechnology:
                    return new DetectionTechnologySetting(node, workspacePath);
                case Setting.RgbUsbCamera:
                    return new RgbSetting(node, workspacePath);
                case Setting.UnispectralCamera:
                    return new UnispectralSetting(node, workspacePath);
                case Setting.IDSCamera:
                    return new IDSCameraSetting(node, workspacePath);
                case Setting.InnoSpecPhotonFocusCamera:
                    return new InnoSpecPhotonFocusCameraSetting(node, workspacePath);
                case Setting.ResononAlliedVisionCamera:
                    return new ResononAlliedVisionCameraSetting(node, workspacePath);
                case Setting.ResononBaslerCamera:
                    return new ResononBaslerCameraSetting(node, workspacePath);
                case Setting.CubertCamera:
                    return new CubertCameraSetting(node, workspacePath);
                case Setting.HaipCamera:
                    return new HaipCameraSetting(node, workspacePath);
                case Setting.QtechnologyCamera:
                    return new QtechnologyCameraSetting(node, workspacePath);
                case Setting.DataServerCamera:
                    return new DataServerCameraSetting(node, workspacePath);
                case Setting.None:
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Linear scan over all enum values, comparing names with StringHelper.EqualsIgnoreCase, so
        /// "GENERIC" gives Setting.Generic; an element named "none" gives None, the same as no
        /// match.
        /// </summary>
        private static Setting ParseSetting(string nodeName)
        {
            foreach (Setting setting in Enum.GetValues(typeof(Setting)))
            {
                if (StringHelper.EqualsIgnoreCase(setting.ToString(), nodeName))
                {
                    return setting;
                }
            }
        
            return Setting.None;
        }
        
        /// <summary>
        /// Returns the first camera in list order whose Name equals the requested kind, so with two
        /// elements of the same kind the second one is reachable only through Cameras; returns null
        /// when there is none.
        /// </summary>
        public virtual CameraSetting GetCamera(Setting setting)
        {
            foreach (var type in _cameras)
            {
                if (type.Name.Equals(setting))
                {
                    return type;
                }
            }
        
            return null;
        }
        
        /// <summary>
        /// Exposes the live list, so changes made through it also affect GetCamera and
        /// SelectedCamera.
        /// </summary>
        public List<CameraSetting> Cameras => _cameras;
    }

    public abstract partial class CameraSetting
    {
        /// <summary>
        /// Used only to resolve wavelengthFile paths.
        /// </summary>
        private readonly string _workspacePath;
        /// <summary>
        /// Child element whose name equals the sanitized type text; found in the first parse pass
        /// and parsed in a second pass.
        /// </summary>
        private XmlNode _nodeType;
        
        /// <summary>
        /// InnerText of the first child named "type", ignoring case, or null when there is none.
        /// </summary>
        public string Type { get; }
        public abstract string DeviceName { get; }
        /// <summary>
        /// These properties keep their default values when their element is absent; when an element
        /// appears more than once, the last occurrence wins.
        /// </summary>
        public FrameRate FrameRate { get; private set; }
        public IntegrationTime IntegrationTime { get; private set; }
        public FieldOfView FieldOfView { get; private set; }
        public MaxLag MaxLag { get; private set; }
        public bool DataCallback { get; private set; }
        public bool FlipPixels { get; private set; }
        /// <summary>
        /// The only shared value with a public setter, so callers may change it after parsing.
        /// </summary>
        public int Offset { get; set; }
        public string RgbBands { get; private set; }
        public string WavelengthFile { get; private set; }
        /// <summary>
        /// CameraSettings.GetCamera matches on this; each subclass returns its own enum member.
        /// </summary>
        public abstract Setting Name { get; }
        
        /// <summary>
        /// This runs before the derived constructor body but calls the virtual ParseIntoArguments.
        /// That works only because every subclass builds its key table in a field initializer, and
        /// C# runs derived field initializers before the base constructor; a table filled in a
        /// constructor body would still be null during parsing. With a type, the outer node is
        /// parsed first and then the child named after the type, so values inside that child
        /// override the outer ones.
        /// </summary>
        protected CameraSetting(XmlNode node, string workspacePath)
        {
            _workspacePath = workspacePath;
            Type = ParseType(node);
            if (Type != null)
            {
                _arguments.Add("CameraType", Type);
                // Strips every character outside letters, digits, '.', '-' and '_'; for example,
                // the type "Model A-1" yields the element name "ModelA-1".
                var cameraTypeNodeName = XmlNameRegex().Replace(Type, "");
                // In this pass the child with that name is only remembered, not parsed.
                Parse(node, cameraTypeNodeName);
                if (_nodeType != null)
                {
                    // Passing null means no grandchild is captured as a type node again.
                    Parse(_nodeType, null);
                }
            }
            else
            {
                Parse(node, null);
            }
        }

        /// <summary>
        /// Built by a field initializer, so it exists before the constructor body adds
        /// "CameraType".
        /// </summary>
        private readonly Dictionary<string, string> _arguments = new();

        /// <summary>
        /// Parse writes to _arguments directly, while CameraSettings adds CameraId and CameraMode
        /// through this property, so an override that returns another dictionary splits the two
        /// sets.
        /// </summary>
        public virtual Dictionary<string, string> Arguments => _arguments;

        /// <summary>
        /// The first match wins, and InnerText includes the text of any nested elements.
        /// </summary>
        private static string ParseType(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name.Equals("type", StringComparison.CurrentCultureIgnoreCase))
                {
                    return child.InnerText;
                }
            }

            return null;
        }

        /// <summary>
        /// Matching the type name is case-sensitive, because string.Equals with no comparison
        /// argument is ordinal, while the shared names ignore case under the current culture. The
        /// type element itself is not excluded, so it reaches ParseIntoArguments under the name
        /// "type".
        /// </summary>
        internal void Parse(XmlNode node, string cameraTypeNodeName)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                var childName = child.Name;
                if (childName.Equals(cameraTypeNodeName))
                {
                    _nodeType = child;
                }
                else if (childName.Equals("frameRate", StringComparison.CurrentCultureIgnoreCase))
                {
                    // These three go through the virtual GetNumber so a subclass can change how
                    // the number is read; maxLag and offset below are read as integers directly.
                    FrameRate = new FrameRate(GetNumber(child));
                }
                else if (childName.Equals("integrationTime", StringComparison.CurrentCultureIgnoreCase))
                {
                    IntegrationTime = new IntegrationTime(GetNumber(child));
                }
                else if (childName.Equals("fieldOfView", StringComparison.CurrentCultureIgnoreCase))
                {
                    FieldOfView = new FieldOfView(GetNumber(child));
                }
                else if (childName.Equals("maxLag", StringComparison.CurrentCultureIgnoreCase))
                {
                    MaxLag = new MaxLag(RtDataFormat.ToNumberInt(child.InnerText));
                }
                else if (childName.Equals("dataCallback", StringComparison.CurrentCultureIgnoreCase))
                {
                    // bool.Parse accepts only "true" or "false", ignoring case and surrounding
                    // white space, and throws FormatException otherwise, which aborts this camera
                    // and the whole load.
                    DataCallback = bool.Parse(child.InnerText);
                }
                else if (childName.Equals("flipPixels", StringComparison.CurrentCultureIgnoreCase))
                {
                    FlipPixels = bool.Parse(child.InnerText);
                }
                else if (childName.Equals("offset", StringComparison.CurrentCultureIgnoreCase))
                {
                    Offset = RtDataFormat.ToNumberInt(child.InnerText);
                }
                else if (childName.Equals("rgbBands", StringComparison.CurrentCultureIgnoreCase))
                {
                    RgbBands = child.InnerText;
                }
                else if (childName.Equals("wavelengthFile", StringComparison.CurrentCultureIgnoreCase))
                {
                    // With workspace "C:\ws" and text "wl.txt", it checks "C:\ws\wl.txt" and then
                    // "C:\ws\Data\wl.txt". If the text is empty or neither file exists,
                    // WavelengthFile keeps its previous value. With a null workspace both paths
                    // are relative to the current directory, and a rooted file name makes
                    // Path.Combine drop the workspace.
                    var file = child.InnerText;
                    if (file.Length > 0)
                    {
                        var path = Path.Combine(_workspacePath ?? string.Empty, file);
                        if (File.Exists(path))
                        {
                            WavelengthFile = path;
                        }
                        else
                        {
                            path = Path.Combine(_workspacePath ?? string.Empty, "Data", file);
                            if (File.Exists(path))
                            {
                                WavelengthFile = path;
                            }
                        }
                    }
                }
                else
                {
                    // The subclass decides whether to keep the element; the shared names above
                    // never reach it.
                    ParseIntoArguments(_arguments, childName, child.InnerText);
                }
            }
        }

        /// <summary>
        /// Used by frameRate, integrationTime and fieldOfView; reads the element's InnerText as a
        /// float through RtDataFormat.
        /// </summary>
        protected internal virtual float GetNumber(XmlNode child)
        {
            return RtDataFormat.ToNumberFloat(child.InnerText);
        }

        /// <summary>
        /// Receives the element name as written and its InnerText; implementations store only the
        /// names they recognize, under their own key spelling.
        /// </summary>
        protected internal abstract void ParseIntoArguments(Dictionary<string, string> arguments, string name, string value);
        
        /// <summary>
        /// Matches any single character outside letters, digits, '.', '-' and '_'; the regex source
        /// generator supplies the body.
        /// </summary>
        [GeneratedRegex(@"[^a-zA-Z0-9.\-_]")]
        private static partial Regex XmlNameRegex();
    }
    
        
    public class SpecSensorSetting : CameraSetting
    {
        public SpecSensorSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }
        
        public override Setting Name => Setting.SpecSensor;
        public override string DeviceName => "DorvolorCamera";
        
        /// <summary>
        /// Lookup ignores case, so "Shutter" and "shutter" are both stored under "ShutterEnabled";
        /// names missing from this table are dropped.
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase)
        {
            {"scpFile", "ScpFilePath"},
            {"shutter", "ShutterEnabled"},
            {"temperature", "Temperature"},
        };
        
        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        { 
            // Indexer assignment, so a repeated element replaces the earlier value instead of
            // throwing.
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }

    public class InnoSpecCameraSetting : CameraSetting
    {
        public InnoSpecCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        { 
        }
        
        public override Setting Name => Setting.InnoSpecCamera;

        public override string DeviceName => "InnoSpecCamera";

        /// <summary>
        /// Only this one element is passed through; all other unrecognized elements are dropped.
        /// </summary>
        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (name.Equals("missingPixelsFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["MissingPixelsFilePath"] = value;
            }
        }
    }

    public class ZalneTiaSetting : CameraSetting
    {
        public ZalneTiaSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        { 
        }
        
        public override Setting Name => Setting.ZalneTia;
        public override string DeviceName => "ZalneTiaCamera";
        /// <summary>
        /// Lookup ignores case; some keys keep their XML spelling, while "setfile" becomes
        /// "SetFilePath" and "bufferPreProSize" becomes "BufferSizePreProcessing".
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase)
        {
            {"ReferenceTargetFile", "ReferenceTargetFile"},
            {"setfile", "SetFilePath"},
            {"FramesToAverage", "FramesToAverage"},
            {"Lens", "Lens"},
            {"bufferSize", "BufferSize"},
            {"bufferPreProSize", "BufferSizePreProcessing"}
        };

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        { 
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }

    public class DetectionTechnologySetting : CameraSetting
    {
        /// <summary>
        /// Canonical key spellings. The lookup ignores case and stores the spelling from this list,
        /// so an element "dyncalenable" is stored as "DynCalEnable".
        /// </summary>
        private readonly List<string> acceptedArguments =
        [
            "BaseLineOffset",
            "DynCalEnable",
            "DynCalLines",
            "DynCalThreshold",
            "DynCalNbBlockSaved",
            "GeoCorrEnable",
            "SD",
            "DLE",
            "DHE",
            "CenterPixel",
            "BroadCastPort",
            "BroadCastSendPort",
            "CommandPort",
            "HostIp",
            "SpatialBinning",
            "UseServerCameraForTest",
            "TestDataFolder"
        ];
        
        public DetectionTechnologySetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }
        
        public override string DeviceName => "DeeTeeCamera";
        public override Setting Name => Setting.DetectionTechnology;
        
        protected internal override void ParseIntoArguments(Dictionary<string, string> arguments, string name, string value)
        {
            // List.Find searches linearly and returns null when no entry matches, so unknown names
            // are dropped.
            var key = acceptedArguments.Find(x => StringHelper.EqualsIgnoreCase(x, name));
            if (key != null)
            {
                arguments[key] = value;
            }
        }
    }

    public class JallaviaTestSetting : CameraSetting
    {
        public JallaviaTestSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }
        
        public override Setting Name => Setting.JallaviaTest;
        public override string DeviceName => "SimulatorCamera";

        /// <summary>
        /// Five names, compared without regard to case, are renamed to file-path or reference keys;
        /// every other element is dropped.
        /// </summary>
        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (name.Equals("rawFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["RawDataFilePath"] = value;
            }
            else if (name.Equals("darkRefFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["DarkReferenceFilePath"] = value;
            }
            else if (name.Equals("whiteRefFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["WhiteReferenceFilePath"] = value;
            }
            else if (name.Equals("referenceTargetFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["ReferenceTargetFile"] = value;
            }
            else if (name.Equals("baseLineOffset", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["BaseLineOffset"] = value;
            }
        }
    }

    public class GenericSetting : CameraSetting
    {
        public GenericSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }
        
        public override string DeviceName => "GenericCamera";
        public override Setting Name => Setting.Generic;

        /// <summary>
        /// Four names map to capitalized keys; the class derived from this one below reuses this
        /// mapping unchanged.
        /// </summary>
        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (name.Equals("hostIp", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["HostIp"] = value;
            }
            else if (name.Equals("binningSpatial", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["BinningSpatial"] = value;
            }
            else if (name.Equals("binningSpectral", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["BinningSpectral"] = value;
            }
            else if (name.Equals("bufferSize", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["BufferSize"] = value;
            }
        }
    }
        
    /// <summary>
    /// Overrides only DeviceName and Name; its parsing rules come from GenericSetting.
    /// </summary>
    public class BaslerSetting(XmlNode node, string workspacePath) : GenericSetting(node, workspacePath)
    {
        public override string DeviceName => "BaslerCamera";
        public override Setting Name => Setting.Basler;
    }
        
    public class RgbSetting : CameraSetting
    {
        public RgbSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }
        
        public override string DeviceName => "RgbUsbCamera";
        public override Setting Name => Setting.RgbUsbCamera;

        /// <summary>
        /// "fixedLength" sets an argument "Type", which is separate from "CameraType" set from the
        /// type element: "true" in any case gives "Snapshot", and any other text, including "false"
        /// or "", gives "Linescan".
        /// </summary>
        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (name.Equals("fixedLength", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["Type"] = StringHelper.EqualsIgnoreCase(value, "true") ? "Snapshot" : "Linescan";
            }
            if (name.Equals("spatialRoi", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["SpatialROI"] = value;
            }
        }
    }

    /// <summary>
    /// Ignores every element outside the shared set, so its arguments hold only CameraType,
    /// CameraId and CameraMode.
    /// </summary>
    public class UnispectralSetting(XmlNode node, string workspacePath) : CameraSetting(node, workspacePath)
    {
        public override string DeviceName => "UnispectralCamera";
        public override Setting Name => Setting.UnispectralCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
        }
    }
    
    public class IDSCameraSetting : CameraSetting
    {
        /// <summary>
        /// Lookup ignores case; the gain names are reordered, so "gainAnalog" is stored as
        /// "AnalogGain".
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase)
        {
            { "spatialROIX", "SpatialROIX" },
            { "spatialROIY", "SpatialROIY" },
            { "TriggerSelector", "TriggerSelector" },
            { "TriggerActivation", "TriggerActivation" },
            { "TriggerDelay", "TriggerDelay" },
            { "TriggerSource", "TriggerSource" },
            { "TriggerMode", "TriggerMode" },
            { "gainAnalog", "AnalogGain" },
            { "gainDigitalAll", "DigitalAllGain" },
            { "gainDigitalRed", "DigitalRedGain" },
            { "gainDigitalGreen", "DigitalGreenGain" },
            { "gainDigitalBlue", "DigitalBlueGain" }
        };

        public IDSCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "IDSCamera";
        public override Setting Name => Setting.IDSCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }
    
    public class InnoSpecPhotonFocusCameraSetting : CameraSetting
    {
        /// <summary>
        /// "configurationFile" is stored as "ConfigFilePath" with its raw text; unlike
        /// wavelengthFile, it is not resolved against the workspace.
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase)
        {
            {"TriggerActivation", "TriggerActivation"},
            {"TriggerDelay", "TriggerDelay"},
            {"TriggerSource", "TriggerSource"},
            {"TriggerMode", "TriggerMode"},
            {"configurationFile", "ConfigFilePath"},
            {"correctionMode", "CorrectionMode"},
            {"spectralRoi", "SpectralRoi"},
            {"spectralRange", "SpectralRange"},
            {"spatialRoi", "SpatialRoi"}
        };

        public InnoSpecPhotonFocusCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "InnoSpecPhotonFocusCamera";
        public override Setting Name => Setting.InnoSpecPhotonFocusCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }
    
    public class ResononAlliedVisionCameraSetting : CameraSetting
    {
        /// <summary>
        /// Empty table, so every element outside the shared set is dropped; adding an entry here is
        /// how to pass one through.
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase);

        public ResononAlliedVisionCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "ResononAlliedVisionCamera";
        public override Setting Name => Setting.ResononAlliedVisionCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }
    public class ResononBaslerCameraSetting : CameraSetting
    {
        /// <summary>
        /// Empty table: only the shared values and the base arguments are kept.
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase);

        public ResononBaslerCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "ResononBaslerCamera";
        public override Setting Name => Setting.ResononBaslerCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }
    public class CubertCameraSetting : CameraSetting
    {
        /// <summary>
        /// Empty table: only the shared values and the base arguments are kept.
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase);

        public CubertCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "CubertCamera";
        public override Setting Name => Setting.CubertCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }
    public class HaipCameraSetting : CameraSetting
    {
        /// <summary>
        /// Empty table: only the shared values and the base arguments are kept.
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase);

        public HaipCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "HaipCamera";
        public override Setting Name => Setting.HaipCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }
    public class QtechnologyCameraSetting : CameraSetting
    {
        /// <summary>
        /// Empty table: only the shared values and the base arguments are kept.
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase);

        public QtechnologyCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "QtechnologyCamera";
        public override Setting Name => Setting.QtechnologyCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }
    public class DataServerCameraSetting : CameraSetting
    {
        /// <summary>
        /// Values are stored as raw text; none of these is parsed as a number here.
        /// </summary>
        private readonly Dictionary<string, string> keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase)
        {
            { "port", "Port" },
            { "width", "Width" },
            { "height", "Height" },
            { "wavelength", "Wavelength" },
            { "maxSignal", "MaxSignal" },
            { "dataSize", "DataSize" }
        };

        public DataServerCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "DataServerCamera";
        public override Setting Name => Setting.DataServerCamera;

        protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value)
        {
            if (keyValuePairs.TryGetValue(name, out var pair))
            {
                argsDictionary[pair] = value;
            }
        }
    }
}
