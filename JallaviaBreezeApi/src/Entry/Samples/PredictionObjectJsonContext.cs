namespace Jallavia.Breeze.Api.Entry.Samples;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(PredictionObject.Dto))]
public partial class PredictionObjectJsonContext : JsonSerializerContext {
}
