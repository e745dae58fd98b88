/*
 * Disk usage of the download cache and the result of clearing it. Both are reference types
 * because IUpdateFileProvider returns them as nullable results of tasks.
 */
namespace Dalvotec;

/// <summary>Disk usage of the download cache.</summary>
/// <param name="Bytes">Payload bytes held by the cache.</param>
/// <param name="RetainedBytes">Payload bytes of entries in use, which cleanup cannot remove now.</param>
public sealed record DownloadCacheInfo(long Bytes, long RetainedBytes);

/// <summary>What clearing the download cache removed and what it could not.</summary>
/// <param name="DeletedBytes">Payload bytes deleted.</param>
/// <param name="Busy">Entries skipped because another holder uses them.</param>
/// <param name="Errors">Failures by entry name.</param>
public sealed record DownloadCacheClearResult(long DeletedBytes, int Busy,
    IReadOnlyDictionary<string, string> Errors);
