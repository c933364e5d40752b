using System.Text.Json.Serialization;
using Jallavia.Breeze.Api.Entry.Prediction;

namespace Jallavia.Breeze.Api.Entry.Samples;

[JsonSerializable(typeof(PredictionObject.Dto))]
public partial class PredictionObjectJsonContext : JsonSerializerContext;
