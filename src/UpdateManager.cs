/*
 * Runs the update flow over the registered services: the checker answers checks and history, the
 * file provider downloads and keeps the cache, the verifier checks the file and the executor
 * prepares the handoff. The downloaded file is released once preparation has ended, whether it
 * succeeded or not; the prepared operation holds its own copy of what it needs.
 */
using System.Reflection;

namespace Dalvotec;

/// <summary>Checks for, downloads and prepares updates of the running application.</summary>
public sealed class UpdateManager(IUpdateChecker checker, IUpdateFileProvider fileProvider,
    IUpdateFileVerifier verifier, IUpdateExecutor executor) : IUpdateManager
{
    private bool _disposed;

    /// <summary>
    /// The entry assembly's informational version without build metadata, else its version.
    /// </summary>
    public string CurrentVersion { get; } = ReadCurrentVersion();

    /// <inheritdoc />
    public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return checker.CheckAsync(CurrentVersion, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<UpdateHistory> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return await checker.GetHistoryAsync(offset, cancellationToken).ConfigureAwait(false)
            ?? throw new NotSupportedException("The update checker has no release history.");
    }

    /// <inheritdoc />
    public async Task<DownloadCacheInfo> GetDownloadCacheInfoAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return await fileProvider.GetDownloadCacheInfoAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new NotSupportedException("The update file provider has no download cache.");
    }

    /// <inheritdoc />
    public async Task<DownloadCacheClearResult> ClearDownloadCacheAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return await fileProvider.ClearDownloadCacheAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new NotSupportedException("The update file provider has no download cache.");
    }

    /// <inheritdoc />
    public async Task<IUpdateHandoff> DownloadAndPrepareAsync(UpdateCandidate candidate,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var file = await fileProvider.GetFileAsync(candidate, progress, cancellationToken).ConfigureAwait(false);
        var verified = await verifier.VerifyAsync(candidate, file, progress, cancellationToken).ConfigureAwait(false);
        return await executor.PrepareAsync(verified, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void Dispose() => _disposed = true;

    private static string ReadCurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational)) return informational.Split('+')[0];
        return assembly?.GetName().Version?.ToString() ?? "0.0.0";
    }
}
