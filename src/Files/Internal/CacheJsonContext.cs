using System.Text.Json.Serialization;

namespace Dalvotec.Files.Internal
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(CacheRecord))]
    internal partial class CacheJsonContext : JsonSerializerContext
    {
    }
}
