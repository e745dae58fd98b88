using System.Text.Json.Serialization;

namespace Dalvotec;

/// <summary>
/// Update channel names exposed to the client.
/// </summary>
public sealed record UpdateChannels
{
    /// <summary>Available channel names.</summary>
    [JsonPropertyName("channels")]
    public required string[] Channels { get; init; }
}

/// <summary>
/// Source-generated JSON metadata for API response models.
/// </summary>
[JsonSerializable(typeof(UpdateChannels))]
internal partial class UpdateChannelsJsonContext : JsonSerializerContext;
