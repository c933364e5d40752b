using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// The sample mover chosen by the "selected" attribute of the first "sampleMover" element of
/// BreezeProperties.xml, as camera slots are chosen: the child element of that name holds one
/// element per motor, named by its device, whose child elements are the motor's arguments.
/// </summary>
public class SampleMoverSettings
{
    private readonly string? _filePath;
    private readonly string? _workspacePath;
    private DateTime _modification;

    /// <summary>
    /// Without a file no mover is selected.
    /// </summary>
    public SampleMoverSettings()
    {
    }

    public SampleMoverSettings(string filePath, string workspacePath)
    {
        _filePath = filePath;
        _workspacePath = workspacePath;
        Reload();
    }

    public MovSettings Settings { get; private set; } = new(null, null);

    /// <summary>
    /// Parses the file again only when its last write time has changed, so the motors a mover
    /// holds survive reloads of an unchanged file. Returns this.
    /// </summary>
    public SampleMoverSettings Reload()
    {
        if (_filePath == null || File.GetLastWriteTime(_filePath) == _modification)
        {
            return this;
        }

        _modification = File.GetLastWriteTime(_filePath);
        var root = XmlParserHelper.ParseXmlRootFromFile(_filePath, ["root"]);
        Settings = new MovSettings(root.GetNodeList("sampleMover").FirstOrDefault(), _workspacePath);
        return this;
    }

    public class MovSettings
    {
        /// <summary>
        /// Null when the element, its "selected" attribute or the selected child is missing.
        /// </summary>
        public MovSetting? SelectedMover { get; }

        public MovSettings(XmlNode? node, string? workspacePath)
        {
            var selected = node?.GetAttribute("selected");
            var moverNode = selected == null ? null : node!.GetNodeList(selected).FirstOrDefault();
            SelectedMover = moverNode == null ? null : new MovSetting(moverNode, workspacePath);
        }
    }

    public class MovSetting
    {
        private readonly List<(string DeviceName, Dictionary<string, object> Arguments)> _motorSettings = [];

        public string DeviceName { get; }

        /// <summary>
        /// Where the first motor puts the white target in front of the camera; without it the mover
        /// takes no white references.
        /// </summary>
        public float? WhiteReferencePosition { get; }

        /// <summary>
        /// The initialized motors of this mover, filled by the motor loader.
        /// </summary>
        public List<MotorDriver> Motors { get; } = [];

        /// <summary>
        /// An argument naming a file in the workspace folder is given as its full path.
        /// </summary>
        public MovSetting(XmlNode node, string? workspacePath)
        {
            DeviceName = node.Name;
            var position = node.GetAttribute("whiteReferencePosition");
            WhiteReferencePosition = position == null ? null : position.ToNumberFloat();
            foreach (var motorNode in node.ChildNodes.Cast<XmlNode>().Where(n => n.NodeType == XmlNodeType.Element))
            {
                var arguments = new Dictionary<string, object>();
                foreach (var argument in motorNode.ChildNodes.Cast<XmlNode>().Where(n => n.NodeType == XmlNodeType.Element))
                {
                    var value = argument.InnerText;
                    var file = workspacePath == null || value.Length == 0 ? null : Path.Combine(workspacePath, value);
                    arguments[argument.Name] = File.Exists(file) ? Path.GetFullPath(file) : value;
                }

                _motorSettings.Add((motorNode.Name, arguments));
            }
        }

        /// <summary>
        /// Hands each motor's arguments, with the command's progress, to initializeMotor in file
        /// order; then the cameras are told the type of the mover's first motor.
        /// </summary>
        public void InitializeMotors(CommandArgs arguments, Action<CommandArgs, string> initializeMotor, List<ICamera>? cameras)
        {
            foreach (var (deviceName, motorArguments) in _motorSettings)
            {
                initializeMotor(new CommandArgs(new Dictionary<string, object>(motorArguments), arguments.ProgressManager), deviceName);
            }

            if (Motors.Count > 0)
            {
                cameras?.ForEach(camera => camera.SetMotorType(Motors[0].Type));
            }
        }

        /// <summary>
        /// Moves the first motor to the white reference position, warms up, takes the reference
        /// and moves back. Returns null, without taking one, when the mover has no position or no
        /// motor.
        /// </summary>
        public T? TakeWhiteReference<T>(IBreezeProgress progress, ICamera camera, Func<T?> takeReference) where T : class
        {
            if (WhiteReferencePosition == null || Motors.Count == 0)
            {
                return null;
            }

            var motor = Motors[0];
            var returnPosition = motor.Position;
            motor.Move(WhiteReferencePosition.Value, MotorDriveMode.GoTo, motor.Direction, motor.MaxSpeedMm, motor.DefaultScanTimeOut);
            try
            {
                motor.PreCaptureWarmup(progress, camera);
                return takeReference();
            }
            finally
            {
                motor.Move(returnPosition, MotorDriveMode.GoTo, motor.Direction, motor.MaxSpeedMm, motor.DefaultScanTimeOut);
            }
        }
    }
}
