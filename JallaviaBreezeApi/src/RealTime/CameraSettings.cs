/*
 * Loads camera configurations from an XML file and exposes the one marked as selected. Reload
 * reads the first cameras element under the root. It maps that element's selected attribute, and
 * each child element's name, to a Setting, and builds one CameraSetting subclass per recognised
 * child. Reload skips the work while the file's last write time is unchanged. Each CameraSetting
 * constructor stores common values such as frame rate or wavelength file in properties, and hands
 * every other element to the subclass's ParseIntoArguments, which copies the names it accepts into
 * the Arguments dictionary under its own keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime
{
	public class CameraSettings
	{
		#region Settings
		public enum Setting //log file tag : "workspace file"
		{
			SpecSensor,    //specSensorSettingsFile : dorvolor
			InnoSpecCamera,//innoSpecCameraSetting : innospec
			ZalneTia,        //zalnetiaSettings : zalnetia
			DetectionTechnology, //detectionTechnologySettings : deetee
			JallaviaTest, //jallaviaTestSettings : simulator
			Generic, //genericSettings
			Basler,
			RgbUsbCamera,
			UnispectralCamera,
			/// <summary>
			/// ParseSetting returns this for any name that matches no other member. ParseCamera has
			/// no class for it, so such elements are dropped, and a selection of Unknown gives a
			/// null SelectedCamera.
			/// </summary>
			Unknown // Unknown camera
		}
		#endregion

		private readonly string _workspacePath;
		private readonly string _filePath;
		/// <summary>
		/// Starts as the first member, SpecSensor, until a file is read. While the camera list is
		/// empty, SelectedCamera is still null.
		/// </summary>
		private Setting _selectedCamera;
		private readonly List<CameraSetting> _cameras = new();

		/// <summary>
		/// Last write time of the file when it was last parsed; Reload compares against it to skip
		/// unchanged files.
		/// </summary>
		private System.DateTime _modification;

		/// <summary>
		/// Leaves the path null, so Reload returns at once, no cameras are ever loaded and
		/// SelectedCamera returns null.
		/// </summary>
		public CameraSettings()
		{
		}

		public CameraSettings(string filePath, string workspacePath = null)
		{
			_filePath = filePath;
			_workspacePath = workspacePath;
			// Parses straight away. A dataCallback or flipPixels value that bool.Parse rejects
			// throws out of this constructor.
			Reload();
		}

		/// <summary>
		/// Returns this so that calls can be chained, as in settings.Reload().SelectedCamera.
		/// </summary>
		public CameraSettings Reload()
		{
			if (_filePath == null)
			{
				return this;
			}

			System.DateTime lastWriteTime = File.GetLastWriteTime(_filePath);
			if (lastWriteTime == _modification)
			{
				return this;
			}

			_modification = lastWriteTime;
			var cameras = XmlParserHelper.GetNodeList(XmlParserHelper.ParseXmlRoot(_filePath, new[] { "root" }),
				"cameras");
			// With no cameras element, the earlier selection and camera list are kept as they
			// were.
			if (cameras.Count <= 0)
			{
				return this;
			}

			// Only the first cameras element is read. An attribute value matching no member gives
			// Unknown.
			_selectedCamera = ParseSetting(XmlParserHelper.GetAttribute(cameras[0], "selected"));
			// The list is rebuilt on each changed file, so cameras removed from the file disappear
			// here too.
			_cameras.Clear();
			foreach (XmlNode node in cameras[0].ChildNodes)
			{
				CameraSetting setting = ParseCamera(node);
				// Children that are not camera types give null and are skipped. This includes XML
				// comments, whose node name is #comment.
				if (setting != null)
				{
					_cameras.Add(setting);
				}
			}
			return this;
		}

		#region attribute
		public virtual Setting SelectedCameraSetting => _selectedCamera;

		/// <summary>
		/// Null when no parsed camera has the selected Setting.
		/// </summary>
		public virtual CameraSetting SelectedCamera => GetCamera(_selectedCamera);
		#endregion

		private CameraSetting ParseCamera(XmlNode node)
		{
			// The element name is matched to the enum member name ignoring case, so <zalnetia> and
			// <ZalneTia> both select ZalneTia.
			switch (ParseSetting(node.Name))
			{
				case Setting.ZalneTia: return new ZalneTiaSetting(node, _workspacePath);
				case Setting.InnoSpecCamera: return new InnoSpecCameraSetting(node, _workspacePath);
				case Setting.JallaviaTest: return new JallaviaTestSetting(node, _workspacePath);
				case Setting.SpecSensor: return new SpecSensorSetting(node, _workspacePath);
				case Setting.Generic: return new GenericSetting(node, _workspacePath);
				case Setting.Basler: return new BaslerSetting(node, _workspacePath);
				case Setting.DetectionTechnology: return new DetectionTechnologySetting(node, _workspacePath);
				case Setting.RgbUsbCamera: return new RgbSetting(node, _workspacePath);
				case Setting.UnispectralCamera: return new UnispectralSetting(node, _workspacePath);
				default: return null;
			}
		}

		/// <summary>
		/// Scans the members in declaration order and returns the first whose name matches.
		/// </summary>
		private static Setting ParseSetting(string nodeName)
		{
			foreach (Setting setting in System.Enum.GetValues(typeof(Setting)))
			{
				if (setting.ToString().EqualsIgnoreCase(nodeName))
				{
					return setting;
				}
			}
			return Setting.Unknown;
		}

		/// <summary>
		/// Returns the first camera in file order with this Name. If the file lists the same camera
		/// element twice, the later one is never returned here.
		/// </summary>
		public virtual CameraSetting GetCamera(Setting setting)
		{
			foreach (CameraSetting cameraSetting in _cameras)
			{
				if (cameraSetting.Name.Equals(setting))
				{
					return cameraSetting;
				}
			}
			return null;
		}

		/// <summary>
		/// Base for one camera element. The constructor fills the shared properties, and the
		/// abstract ParseIntoArguments decides which remaining elements reach Arguments.
		/// </summary>
		public abstract class CameraSetting
		{
			private readonly string _workspacePath;
			private readonly Dictionary<string, string> _arguments = new();

			/// <summary>
			/// Order matters: the type is read first, because its value names an optional nested
			/// section. That section is parsed after the element itself, so values inside it
			/// override the same values given directly under the camera element.
			/// </summary>
			protected CameraSetting(XmlNode node, string workspacePath)
			{
				_workspacePath = workspacePath;
				Type = ParseType(node);
				if (Type != null)
				{
					//Important! not to use the Type in 'arguments'. Should use CameraType instead
					//If use Type in 'arguments', then will be dump to DB, so dump-type is popup-Type instead of CameraType.
					_arguments.Add("CameraType", Type); //or all getters below
					// Example: a type of "Model X" makes a child element named exactly ModelX,
					// case-sensitive, the nested section. Parse keeps it aside instead of reading
					// its children.
					Parse(node, Type.Replace(" ", ""));
					if (_nodeType != null)
					{
						// Second pass over the nested section. With a null type name no child is
						// treated as a further section.
						Parse(_nodeType, null);
					}
				}
				else
				{
					Parse(node, null);
				}
			}

			/// <summary>
			/// Set during the first pass to the child named after Type without spaces. If several
			/// children match, the last one wins.
			/// </summary>
			private XmlNode _nodeType;


			#region attributes
			public abstract string DeviceName { get; } //Must NOT with internal modifier, test cases are based `-p:NoWarn=CS0200`

			public abstract Setting Name { get; } //Must NOT with internal modifier

			public string Type { get; }

			public FrameRate FrameRate { get; private set; }

			public IntegrationTime IntegrationTime { get; private set; }

			public FieldOfView FieldOfView { get; private set; }

			public MaxLag MaxLag { get; private set; }

			public bool DataCallback { get; private set; } = false;

			public bool FlipPixels { get; private set; } = false;


			/// <summary>
			/// The only property here with a public setter, so callers can change it after parsing.
			/// </summary>
			public int Offset { get; set; } = 0;

			public string RgbBands { get; private set; }

			public string WavelengthFile { get; private set; }

			/// <summary>
			/// Returns the live dictionary, not a copy, so changes made by callers are seen by
			/// later readers.
			/// </summary>
			public virtual Dictionary<string, string> Arguments => _arguments;
			#endregion

			#region Parse
			/// <summary>
			/// Returns the text of the first child named type in any case, or null when there is
			/// none.
			/// </summary>
			private static string ParseType(XmlNode node)
			{
				foreach (XmlNode child in node.ChildNodes)
				{
					if (child.Name.Equals("type", System.StringComparison.CurrentCultureIgnoreCase))
					{
						return child.InnerText;
					}
				}
				return null;
			}

			/// <summary>
			/// Shared by both constructor passes. cameraTypeNodeName is compared case-sensitively,
			/// and a null value never matches.
			/// </summary>
			internal void Parse(XmlNode node, string cameraTypeNodeName)
			{
				// Every child not matched below, including the type element itself, goes to
				// ParseIntoArguments.
				foreach (XmlNode child in node.ChildNodes)
				{
					string childNodeName = child.Name;
					if (childNodeName.Equals(cameraTypeNodeName))
					{
						_nodeType = child;
					}
					else if (childNodeName.Equals("frameRate", System.StringComparison.CurrentCultureIgnoreCase))
					{
						// GetNumber is virtual, so a subclass may change how the three float
						// settings are read.
						FrameRate = new FrameRate(GetNumber(child));
					}
					else if (childNodeName.Equals("integrationTime", System.StringComparison.CurrentCultureIgnoreCase))
					{
						IntegrationTime = new IntegrationTime(GetNumber(child));
					}
					else if (childNodeName.Equals("fieldOfView", System.StringComparison.CurrentCultureIgnoreCase))
					{
						FieldOfView = new FieldOfView(GetNumber(child));
					}
					else if (childNodeName.Equals("maxLag", System.StringComparison.CurrentCultureIgnoreCase))
					{
						MaxLag = new MaxLag(RtDataFormat.ToNumberInt(child.InnerText));
					}
					else if (childNodeName.Equals("dataCallback", System.StringComparison.CurrentCultureIgnoreCase))
					{
						// bool.Parse accepts only true or false, ignoring case and surrounding
						// spaces, and throws FormatException otherwise.
						DataCallback = bool.Parse(child.InnerText);
					}
					else if (childNodeName.Equals("flipPixels", System.StringComparison.CurrentCultureIgnoreCase))
					{
						FlipPixels = bool.Parse(child.InnerText);
					}
					else if (childNodeName.Equals("offset", System.StringComparison.CurrentCultureIgnoreCase))
					{
						Offset = RtDataFormat.ToNumberInt(child.InnerText);
					}
					else if (childNodeName.Equals("rgbBands", System.StringComparison.CurrentCultureIgnoreCase))
					{
						RgbBands = child.InnerText;
					}
					else if (childNodeName.Equals("wavelengthFile", System.StringComparison.CurrentCultureIgnoreCase))
					{
						// Tried first as workspace plus value, then as workspace plus Data plus
						// value. If neither file exists, WavelengthFile keeps its previous value.
						// With a null workspace both tries are relative to the current directory,
						// and Path.Combine returns an absolute value unchanged.
						string value = child.InnerText;
						if (value.Length > 0)
						{
							//Try first by parent path
							string valuePath = Path.Combine(_workspacePath ?? string.Empty, value);
							if (File.Exists(valuePath))
							{
								//Use this path
								WavelengthFile = valuePath;
							}
							else
							{
								//Try by path+Data
								valuePath = Path.Combine(_workspacePath ?? string.Empty, "Data", value);
								if (File.Exists(valuePath))
								{
									//Use this path
									WavelengthFile = valuePath;
								}
							}
						}
					} else ParseIntoArguments(_arguments, childNodeName, child.InnerText);
				}
			}
			#endregion

			/// <summary>
			/// Called from the base constructor, before the derived constructor body runs. C# runs
			/// derived field initializers first, which is why the lookup tables in ZalneTiaSetting
			/// and DetectionTechnologySetting are already filled here. Every subclass shown ignores
			/// names it does not map.
			/// </summary>
			protected internal abstract void ParseIntoArguments(Dictionary<string, string> arguments, string name, string value);

			/// <summary>
			/// Converts the element text through RtDataFormat and narrows the result to float.
			/// </summary>
			protected internal virtual float GetNumber(XmlNode child)
			{
				return (float)RtDataFormat.ToNumber(child.InnerText);
			}
		}

		/// <summary>
		/// Accepts only scpFile and shutter, stored as ScpFilePath and ShutterEnabled with the text
		/// unchanged.
		/// </summary>
		public class SpecSensorSetting : CameraSetting
		{
			public SpecSensorSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
			{
			}

			#region attributes
			public override Setting Name => Setting.SpecSensor;

			public override string DeviceName => "DorvolorCamera";

			protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name,
				string value)
			{
				if (name.Equals("scpFile", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["ScpFilePath"] = value;
				}
				else if (name.Equals("shutter", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["ShutterEnabled"] = value;
				}
			}
			#endregion

		}

		/// <summary>
		/// Accepts only missingPixelsFile, stored as MissingPixelsFilePath. The path is not
		/// resolved against the workspace.
		/// </summary>
		public class InnoSpecCameraSetting : CameraSetting
		{
			public InnoSpecCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
			{
			}

			#region attributes
			public override Setting Name => Setting.InnoSpecCamera;

			public override string DeviceName => "InnoSpecCamera";

			protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name,
				string value)
			{
				if (name.Equals("missingPixelsFile", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["MissingPixelsFilePath"] = value;
				}
			}
			#endregion

		}

		/// <summary>
		/// Maps element names to argument keys through a case-insensitive table, so setfile and
		/// SetFile both become SetFilePath. Names not in the table are ignored.
		/// </summary>
		public class ZalneTiaSetting : CameraSetting
		{
			//Lens specified in Setfile by default
			private readonly Dictionary<string, string> keyValuePairs = new(System.StringComparer.CurrentCultureIgnoreCase)
			{
				{"ReferenceTargetFile", "ReferenceTargetFile"},
				{"setfile", "SetFilePath"},
				{"FramesToAverage", "FramesToAverage"},
				{"Lens", "Lens"},
				{"bufferSize", "BufferSize"},
				{"bufferPreProSize", "BufferSizePreProcessing"}
			};

			public ZalneTiaSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
			{
			}

			#region attributes
			public override Setting Name => Setting.ZalneTia;

			public override string DeviceName => "ZalneTiaCamera";

			protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name,
				string value)
			{
				if (keyValuePairs.TryGetValue(name, out string devName))
				{
					argsDictionary[devName] = value;
				}
			}
			#endregion
		}

		public class DetectionTechnologySetting : CameraSetting
		{
			/// <summary>
			/// Names are matched ignoring case and stored under the spelling in this list, so
			/// dyncalenable becomes DynCalEnable.
			/// </summary>
			private readonly List<string> acceptedArguments = new()
			{
				"BaseLineOffset",
				"DynCalEnable",
				"DynCalLines",
				"DynCalThreshold",
				"DynCalNbBlockSaved",
				"GeoCorrEnable",
				"SD",
				"DLE",
				"DHE",
				"BaseLineOffset",
				"CenterPixel",
				"BroadCastPort",
				"BroadCastSendPort",
				"CommandPort",
				"HostIp",
				"SpatialBinning",
				"UseServerCameraForTest",
				"TestDataFolder"
			};

			public DetectionTechnologySetting(XmlNode node, string workspacePath) : base(node, workspacePath)
			{
			}

			public override string DeviceName => "DeeTeeCamera";

			public override Setting Name => Setting.DetectionTechnology;

			protected internal override void ParseIntoArguments(Dictionary<string, string> arguments, string name,
				string value)
			{
				string argsName = acceptedArguments.Find(n => n.EqualsIgnoreCase(name));
				if (argsName != null)
				{
					arguments[argsName] = value;
				}
			}
		}

		/// <summary>
		/// Maps the simulator's file and offset elements to argument keys. Unlike wavelengthFile,
		/// these paths are stored exactly as written in the file.
		/// </summary>
		public class JallaviaTestSetting : CameraSetting
		{
			public JallaviaTestSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
			{
			}

			#region attributes
			public override Setting Name => Setting.JallaviaTest;

			public override string DeviceName => "SimulatorCamera";

			protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name,
				string value)
			{
				if (name.Equals("rawFile", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["RawDataFilePath"] = value;
				}
				else if (name.Equals("darkRefFile", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["DarkReferenceFilePath"] = value;
				}
				else if (name.Equals("whiteRefFile", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["WhiteReferenceFilePath"] = value;
				}
				else if (name.Equals("referenceTargetFile", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["ReferenceTargetFile"] = value;
				}
				else if (name.Equals("baseLineOffset", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["BaseLineOffset"] = value;
				}
			}
			#endregion
		}

		/// <summary>
		/// Accepts hostIp, binningSpatial, binningSpectral and bufferSize, stored with the first
		/// letter capitalised.
		/// </summary>
		public class GenericSetting : CameraSetting
		{
			public GenericSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
			{
			}

			public override string DeviceName => "GenericCamera";

			public override Setting Name => Setting.Generic;

			#region attributes
			protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name,
				string value)
			{
				if (name.Equals("hostIp", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["HostIp"] = value;
				}
				else if (name.Equals("binningSpatial", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["BinningSpatial"] = value;
				}
				else if (name.Equals("binningSpectral", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["BinningSpectral"] = value;
				}
				else if (name.Equals("bufferSize", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["BufferSize"] = value;
				}
			}
			#endregion
		}

		/// <summary>
		/// Reuses the GenericSetting argument mapping and changes only the reported name and
		/// device.
		/// </summary>
		public class BaslerSetting : GenericSetting
		{
			public BaslerSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
			{
			}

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

			#region attributes
			protected internal override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name,
				string value)
			{
				// Any value other than true, in any case, gives Linescan. For example, fixedLength
				// set to TRUE gives Snapshot, and set to 1 gives Linescan.
				if (name.Equals("fixedLength", System.StringComparison.CurrentCultureIgnoreCase))
				{
					bool fixedLength = value.EqualsIgnoreCase("true");
					// Stored under Type, which is separate from the CameraType key the base
					// constructor adds.
					argsDictionary["Type"] = fixedLength ? "Snapshot" : "Linescan";
				}
				else if (name.Equals("spatialRoi", System.StringComparison.CurrentCultureIgnoreCase))
				{
					argsDictionary["SpatialROI"] = value;
				}
			}
			#endregion
		}

		/// <summary>
		/// Adds no arguments: only the common properties and CameraType are filled for this camera.
		/// </summary>
		public class UnispectralSetting : CameraSetting
		{
			public UnispectralSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
			{
			}

			public override string DeviceName => "UnispectralCamera";

			public override Setting Name => Setting.UnispectralCamera;

			#region attributes
			protected internal override void ParseIntoArguments(Dictionary<string, string> arguments, string name,
				string value)
			{
			}
			#endregion
		}
	}
}
