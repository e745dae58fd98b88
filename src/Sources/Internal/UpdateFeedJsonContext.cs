using System.Text.Json.Serialization;

namespace Dalvotec.Sources.Internal;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(UpdateFeed))]
internal partial class UpdateFeedJsonContext : JsonSerializerContext;
