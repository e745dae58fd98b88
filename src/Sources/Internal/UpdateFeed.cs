/*
 * Holds one release's details; the JSON context elsewhere reads and writes it with camel-case
 * property names.
 */
namespace Dalvotec.Sources.Internal;

/// <summary>
/// Size is nullable, so a release can carry no size value.
/// </summary>
internal sealed record UpdateFeed(string Version, string Url, string Sha256, long? Size, string Notes);
