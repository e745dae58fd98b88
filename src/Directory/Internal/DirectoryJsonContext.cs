using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvotec.Directory.Internal;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DirectoryPlan))]
[JsonSerializable(typeof(DirectoryOutcome))]
[JsonSerializable(typeof(DirectoryJournal))]
internal partial class DirectoryJsonContext : JsonSerializerContext
{
}
