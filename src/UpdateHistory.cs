namespace Dalvotec;

/// <summary>
/// One page of immutable release records.
/// </summary>
public sealed record UpdateHistory
{
    /// <summary>Releases returned for this page, newest first.</summary>
    public required UpdateHistoryItem[] Items { get; init; }

    /// <summary>Offset for the next page, absent when there is no next page.</summary>
    public int? NextOffset { get; init; }
}

/// <summary>
/// Publication facts for one release.
/// </summary>
public sealed record UpdateHistoryItem(
    string Version,
    DateTimeOffset? PublishedAt = null,
    string? Notes = null,
    long? PackageSize = null);
