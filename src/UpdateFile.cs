/*
 * A downloaded update file on disk, handed from the file provider through the verifier to the
 * executor. It is either a private file that this object deletes when released, or a complete
 * download cache payload whose entry lock it holds until released, so cache cleanup cannot remove
 * the payload while it is in use. Releasing is idempotent; Dispose and ReleaseAfterPreparation do
 * the same.
 */
using System.Diagnostics;
using Dalvotec.Directory.Internal;
using Dalvotec.Files.Internal;

namespace Dalvotec;

/// <summary>A local update file that stays available until it is released.</summary>
public sealed class UpdateFile : IDisposable
{
    private DownloadCache.Entry? _entry;
    private readonly bool _private;
    private int _released;

    private UpdateFile(string path, DownloadCache.Entry? entry, bool reused)
    {
        FilePath = path;
        Length = new FileInfo(path).Length;
        _entry = entry;
        _private = entry is null;
        Reused = reused;
    }

    /// <summary>Gets the full path of the file.</summary>
    public string FilePath { get; }

    /// <summary>Gets the file length in bytes.</summary>
    public long Length { get; }

    /// <summary>True when the bytes came, fully or in part, from an earlier download.</summary>
    internal bool Reused { get; }

    /// <summary>
    /// Creates a new owner-only file in <paramref name="directory"/>, or in the temporary
    /// directory when it is null, and lets <paramref name="write"/> fill it. A partial file is
    /// deleted when writing fails.
    /// </summary>
    public static async Task<UpdateFile> CreatePrivateAsync(string? directory, Func<Stream, Task> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        directory ??= Path.GetTempPath();
        DirectoryFiles.CreatePrivateDirectory(directory);
        var path = Path.Combine(directory, "dalvotec-" + Guid.NewGuid().ToString("N") + ".download");
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
            Options = FileOptions.Asynchronous,
        };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            await using (var output = new FileStream(path, options))
                await write(output).ConfigureAwait(false);
            return new UpdateFile(path, null, false);
        }
        catch
        {
            try { File.Delete(path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { ReportCleanupFailure(path, error); }
            throw;
        }
    }

    /// <summary>Wraps a complete cache payload and holds its entry until released.</summary>
    internal static UpdateFile FromCache(string path, DownloadCache.Entry entry, bool reused)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return new UpdateFile(path, entry, reused);
    }

    /// <summary>
    /// Returns a file whose bytes cannot change while preparation reads it. A cache payload is
    /// only written under its entry lock, which this object holds, and a private file is
    /// owner-only and written once, so both are already stable when their length is unchanged.
    /// </summary>
    public Task<UpdateFile> StableAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _released) != 0, this);
        if (new FileInfo(FilePath).Length != Length)
            throw new InvalidDataException("The update file changed after it was downloaded.");
        return Task.FromResult(this);
    }

    /// <summary>Releases the cache entry or deletes the private file.</summary>
    public void ReleaseAfterPreparation()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        if (_private)
        {
            try { File.Delete(FilePath); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { ReportCleanupFailure(FilePath, error); }
        }
        Interlocked.Exchange(ref _entry, null)?.Dispose();
    }

    /// <inheritdoc />
    public void Dispose() => ReleaseAfterPreparation();

    /// <summary>Reports a file that could not be removed; it never throws.</summary>
    internal static void ReportCleanupFailure(string path, Exception error) =>
        Trace.TraceWarning("Update cleanup failed for {0}: {1}", path, error.Message);
}
