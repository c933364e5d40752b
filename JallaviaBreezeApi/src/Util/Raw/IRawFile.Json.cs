using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Serialized JSON carries a "type" property naming the concrete class; only PredictionRawFile is
/// registered.
/// </summary>
[JsonDerivedType(typeof(PredictionRawFile),nameof(PredictionRawFile))]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
public partial interface IRawFile
{
}
