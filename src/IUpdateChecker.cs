/*
 * Defines the contract for checking for updates. History is optional, and a default method reports
 * it as unsupported.
 */
namespace Dalvotec;

/// <summary>Retrieves metadata for the newest version that should be used.</summary>
public interface IUpdateChecker
{
    /// <summary>Checks whether a newer version is available.</summary>
    /// <param name="currentVersion">Currently running version.</param>
    /// <param name="cancellationToken">Token that cancels the operation.</param>
    Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default);

    /// <summary>Gets the history of available versions.</summary>
    /// <param name="offset">Zero-based offset into the history.</param>
    /// <param name="cancellationToken">Token that cancels the operation.</param>
    /// <returns>The history, or <see langword="null"/> when unsupported.</returns>
    Task<UpdateHistory?> GetHistoryAsync(int offset = 0,
        CancellationToken cancellationToken = default)
    {
        // The default still rejects a negative offset and honors cancellation before returning
        // null, so argument errors surface even when history is unsupported.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<UpdateHistory?>(null);
    }
}
