/*
 * Carries the JSON-serialized settings for initializing the sample mover camera, mapped to its
 * drive operation; the defaults match the camera's own defaults.
 */
using Newtonsoft.Json;
using Jallavia.Breeze.Client.Core.Command;
using Jallavia.Breeze.Client.Core.Commands;

namespace Jallavia.Breeze.Runtime.TestSampleMover;

[JsonObject(MemberSerialization.OptIn)]
[OperationMap(nameof(DriveExportType.InitializeCameraIndexSampleMover))]
public class InitializeCameraIndexSampleMoverCommand : InitializeCameraCommand
{
	[JsonProperty]
	public int WarmUpDelay { get; set; }

	[JsonProperty]
	public int PreCaptureDelay { get; set; }

	[JsonProperty]
	public string Mode { get; set; }

	[JsonProperty]
	public string WavelengthRange { get; set; }

	[JsonProperty]
	public bool DataRange { get; set; }

	[JsonProperty]
	public int ImageWidth { get; set; } = 320;

	[JsonProperty]
	public int ImageHeight { get; set; } = 1;

	[JsonProperty]
	public int MaxSignal { get; set; } = 1000;

	/// <summary>
	/// The camera treats any value other than "MaxSignal" as using the motor position for dark and
	/// white references.
	/// </summary>
	[JsonProperty]
	public string ReferenceMode { get; set; } = "MaxSignal"; //MotorMove

	[JsonProperty]
	public string MotorType { get; set; } = "Tray"; 
}
