/*
 * Defines how a candidate's file is obtained, with two optional cache operations whose defaults
 * return null to report no cache. UpdateFileDownloader overrides both with its download cache.
 */
namespace Dalvotec;

/// <summary>Downloads or retrieves the file advertised by a candidate.</summary>
public interface IUpdateFileProvider
{
    /// <summary>Downloads the candidate file and returns its local file.</summary>
    /// <param name="candidate">Candidate selected by an update checker.</param>
    /// <param name="progress">Optional progress observer.</param>
    /// <param name="cancellationToken">Token that cancels the operation.</param>
    Task<UpdateFile> GetFileAsync(UpdateCandidate candidate,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Gets disk usage for immutable, checksum-verified download files.</summary>
    /// <param name="cancellationToken">Token that cancels the operation.</param>
    /// <returns>Usage information, or <see langword="null"/> when unsupported.</returns>
    Task<DownloadCacheInfo?> GetDownloadCacheInfoAsync(
        CancellationToken cancellationToken = default)
    {
        // Only cancellation is checked; the null result tells callers this provider has no cache
        // to inspect.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<DownloadCacheInfo?>(null);
    }

    /// <summary>Removes immutable, checksum-verified download files.</summary>
    /// <param name="cancellationToken">Token that cancels the operation.</param>
    /// <returns>Clearance results, or <see langword="null"/> when unsupported.</returns>
    Task<DownloadCacheClearResult?> ClearDownloadCacheAsync(
        CancellationToken cancellationToken = default)
    {
        // A null result means the provider does not support clearing, which is distinct from a
        // clear result that removed nothing.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<DownloadCacheClearResult?>(null);
    }
}
