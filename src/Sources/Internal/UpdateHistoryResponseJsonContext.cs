namespace Dalvotec.Sources.Internal;

using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(UpdateHistoryResponse))]
internal partial class UpdateHistoryResponseJsonContext : JsonSerializerContext
{
}
