// To parse this JSON data, add NuGet 'Newtonsoft.Json' then do:
//
//    using Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;
//
//    var cameraRequest = CameraRequest.FromJson(jsonString);

using Newtonsoft.Json;

namespace Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

public class CommandResult
{
	[JsonProperty("jsonrpc")]
	public string Jsonrpc = "2.0";

	[JsonProperty("result")]
	public object Result { get; set; }

	[JsonProperty("id")]
	public long Id { get; set; }

	/// <summary>
	/// These settings come from the ClientCamera namespace's Converter, not the CameraCommands one.
	/// </summary>
	public static CommandResult FromJson(string json) => JsonConvert.DeserializeObject<CommandResult>(json, Jallavia.Breeze.Runtime.ClientCamera.Converter.Settings);
}


public static class Serialize4
{
	public static string ToJson(this CommandResult self) => JsonConvert.SerializeObject(self, Jallavia.Breeze.Runtime.ClientCamera.Converter.Settings);
}
