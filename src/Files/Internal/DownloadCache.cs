/*
 * Keeps each cached download as a directory under entries, named by a lowercase 64-hex hash and
 * holding payload, record.json, record.tmp and an empty owner marker, with a matching lock file
 * under locks serializing use. AcquireAsync waits for that lock, claims the directory with the
 * marker and hands the held lock to an Entry. Disposing the Entry touches record.json as the
 * last-use time, or deletes the entry when the limit is zero, then runs Trim. Clean first deletes
 * expired entries, then evicts the least recently used ones until payload bytes fit the limit,
 * rechecking each under its lock; GetInfo and Clear report and empty the cache.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalvotec.Internal;
using Dalvotec.Directory.Internal;

namespace Dalvotec.Files.Internal;

/// <summary>
/// Retains verified downloaded file bytes outside a terminal session.
/// </summary>
internal sealed class DownloadCache
{
    /// <summary>
    /// HasOwner requires this file to exist with length 0; directories without it are skipped by
    /// cleanup, and AcquireAsync refuses them when they are non-empty.
    /// </summary>
    private const string OwnerMarker = ".dalvotec-owner";
    private readonly string _root;
    /// <summary>
    /// Limit on the summed payload lengths; 0 makes Entry.Dispose delete the entry and makes Trim
    /// clear everything.
    /// </summary>
    private readonly long _maxBytes;
    /// <summary>
    /// An entry whose record.json was last written at least this long ago counts as expired; zero
    /// expires every entry that is not in use.
    /// </summary>
    private readonly TimeSpan _retention;

    private string LocksDirectory => Path.Combine(_root, "locks");

    private string EntriesDirectory => Path.Combine(_root, "entries");

    /// <summary>
    /// A null directory selects the per-installation default, while an explicit one must not be
    /// blank; the root is resolved to a full path once here.
    /// </summary>
    internal DownloadCache(string? directory, long maxBytes, TimeSpan retention)
    {
        if (directory != null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        }

        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        if (retention < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(retention));
        }

        _root = Path.GetFullPath(directory ?? DefaultDirectory());
        _maxBytes = maxBytes;
        _retention = retention;
    }

    private static string DefaultDirectory()
    {
        var installation = DirectoryFiles.Canonical(AppContext.BaseDirectory);
        if (OperatingSystem.IsWindows())
        {
            // Uppercasing on Windows makes case variants of the same installation path hash to the
            // same id, since Windows paths are case-insensitive.
            installation = installation.ToUpperInvariant();
        }

        // The lowercase hex SHA-256 of the UTF-8 path gives a fixed 64-character folder name, so
        // each installation directory gets its own cache.
        var installationId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installation))).ToLowerInvariant();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Windows uses LocalApplicationData and macOS uses ~/Library/Caches; elsewhere
        // XDG_CACHE_HOME is used only when it is fully qualified, otherwise ~/.cache.
        var baseDirectory = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : OperatingSystem.IsMacOS()
                ? Path.Combine(profile, "Library", "Caches")
                : ((Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { } cacheHome && Path.IsPathFullyQualified(cacheHome))
                    ? cacheHome
                    : Path.Combine(profile, ".cache"));
        if (string.IsNullOrEmpty(baseDirectory))
        {
            // When the folder lookup yields an empty string, the temp directory is used instead.
            baseDirectory = Path.GetTempPath();
        }

        return Path.Combine(baseDirectory, "Dalvotec", installationId, "downloads");
    }

    internal async Task<Entry> AcquireAsync(string hash, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        DirectoryFiles.CreatePrivateDirectory(_root);
        // The hash is lowercased because Entries only lists lowercase 64-hex names; any other
        // directory name would never be seen by cleanup.
        var path = Path.Combine(EntriesDirectory, hash.ToLowerInvariant());
        FileStream ownerLock;
        // While another holder has the entry, the loop polls every 25 ms; cancellation during the
        // delay throws before any lock is held.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                ownerLock = LockEntry(path, false);
                break;
            }
            catch (DirectoryLockBusyException)
            {
                await Task.Delay(25, token).ConfigureAwait(false);
            }
        }

        // On success the lock passes to the Entry; any failure in this block releases it before
        // rethrowing.
        try
        {
            token.ThrowIfCancellationRequested();
            DirectoryFiles.CreatePrivateDirectory(EntriesDirectory);
            DirectoryFiles.CreatePrivateDirectory(path);
            // An unmarked directory is claimed only when empty, so files that this cache did not
            // create are neither adopted nor later deleted by it.
            if (!HasOwner(path))
            {
                if (System.IO.Directory.EnumerateFileSystemEntries(path).Any())
                {
                    throw new IOException("The download cache entry is not owned by Dalvotec: " + path);
                }

                // CreateNew fails if the marker already exists; WriteThrough and Flush(true) push
                // it to disk before the entry is handed out.
                using (FileStream marker = new(Path.Combine(path, OwnerMarker), FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1, FileOptions.WriteThrough))
                {
                    marker.Flush(true);
                }
            }

            return new Entry(this, path, ownerLock);
        }
        catch
        {
            ownerLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The lock file is the entry directory name plus ".lock". With existingOnly, the locks
    /// directory is only type-checked rather than created, and the flag is passed on to
    /// DirectoryNative.Lock; callers treat DirectoryLockBusyException as "held elsewhere".
    /// </summary>
    private FileStream LockEntry(string path, bool existingOnly = false)
    {
        var locksDirectory = LocksDirectory;
        if (existingOnly)
        {
            PathExists(locksDirectory, true);
        }
        else
        {
            DirectoryFiles.CreatePrivateDirectory(locksDirectory);
        }

        return DirectoryNative.Lock(
            Path.Combine(locksDirectory, Path.GetFileName(path) + ".lock"),
            true,
            "The download cache entry is in use.",
            existingOnly);
    }

    private string[] Entries()
    {
        // A missing root or entries directory, or one removed during enumeration, yields an empty
        // list rather than an error.
        if (!PathExists(_root, true) || !PathExists(EntriesDirectory, true))
        {
            return Array.Empty<string>();
        }

        try
        {
            return System.IO.Directory.EnumerateDirectories(EntriesDirectory)
                .Where(path =>
                {
                    var name = Path.GetFileName(path.AsSpan());
                    // Only names of exactly 64 lowercase hex characters count as entries.
                    return name.Length == 64 && !name.ContainsAnyExcept("0123456789abcdef");
                })
                .ToArray();
        }
        catch (DirectoryNotFoundException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns false only when the path is absent; an existing path of the wrong kind throws, so
    /// some callers use this purely as a type check before writing.
    /// </summary>
    private static bool PathExists(string path, bool directory = false)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }

        CheckType(path, attributes, directory);
        return true;
    }

    private static void CheckType(string path, FileAttributes attributes, bool directory)
    {
        // Device and reparse-point attributes are rejected along with a file/directory mismatch,
        // so a link placed in the cache raises InvalidDataException instead of being used.
        if ((attributes & (FileAttributes.Device | FileAttributes.ReparsePoint)) != 0 ||
            ((attributes & FileAttributes.Directory) != 0) != directory)
        {
            throw new InvalidDataException("Unexpected download cache path type: " + path);
        }
    }

    private static FileInfo? ReadFile(string path)
    {
        var file = new FileInfo(path);
        var attributes = file.Attributes;
        // FileInfo reports attributes of -1 when nothing exists at the path; null then lets
        // ReadLength and LastUsed treat the file as absent.
        if (attributes == (FileAttributes)(-1))
        {
            return null;
        }

        CheckType(path, attributes, false);
        return file;
    }

    private static long? ReadLength(string path) => ReadFile(path)?.Length;

    private static bool HasOwner(string path) =>
        PathExists(path, true) && ReadLength(Path.Combine(path, OwnerMarker)) == 0;

    /// <summary>
    /// record.json's write time is the last-use clock, which Save and Entry.Dispose update; a
    /// missing record yields MinValue, which Expired always treats as expired.
    /// </summary>
    private static DateTime LastUsed(string path) =>
        ReadFile(Path.Combine(path, "record.json")) is { } record ? record.LastWriteTimeUtc : DateTime.MinValue;

    /// <summary>
    /// Sums payload lengths of owned entries. A brief existing-only lock probes whether someone
    /// else holds an entry; busy entries count toward both totals, and a missing lock file just
    /// proceeds unlocked.
    /// </summary>
    internal DownloadCacheInfo GetInfo(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        long bytes = 0, retained = 0;
        foreach (var path in Entries())
        {
            token.ThrowIfCancellationRequested();
            if (!HasOwner(path))
            {
                continue;
            }

            var busy = false;
            FileStream? ownerLock = null;
            try
            {
                ownerLock = LockEntry(path, true);
            }
            catch (DirectoryLockBusyException)
            {
                busy = true;
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }

            // A null ownerLock is allowed here; using simply skips disposal.
            using (ownerLock)
            {
                if (!HasOwner(path))
                {
                    continue;
                }

                var entryBytes = ReadLength(Path.Combine(path, "payload")) ?? 0;
                bytes += entryBytes;
                if (busy)
                {
                    retained += entryBytes;
                }
            }
        }

        return new DownloadCacheInfo(bytes, retained);
    }

    internal DownloadCacheClearResult Clear(CancellationToken token) => Clean(true, token);

    /// <summary>
    /// Called from Entry.Dispose, so failures are only traced, never thrown; with a limit of 0
    /// every owned entry that is not busy is deleted.
    /// </summary>
    internal void Trim(CancellationToken token = default)
    {
        try
        {
            foreach (var error in Clean(_maxBytes == 0, token).Errors)
            {
                Trace.TraceWarning("Download cache cleanup failed for {0}: {1}", error.Key, error.Value);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Trace.TraceWarning("Download cache cleanup failed: {0}", exception.Message);
        }
    }

    /// <summary>
    /// Runs without locks. It returns null as soon as the running total would exceed _maxBytes,
    /// asking Clean for a full locked pass; otherwise it returns the expired entries. With a limit
    /// of 100 and payloads of 60 and 50, the second check is 50 &gt; 100 - 60, so the result is
    /// null; the subtraction form cannot overflow.
    /// </summary>
    private List<string>? Scan(IReadOnlyList<string> paths, DateTime now, Dictionary<string, string> errors, CancellationToken token)
    {
        var expired = new List<string>();
        long bytes = 0;
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (!HasOwner(path))
                {
                    continue;
                }

                var length = ReadLength(Path.Combine(path, "payload")) ?? 0;
                if (length > _maxBytes - bytes)
                {
                    return null;
                }

                bytes += length;
                if (Expired(LastUsed(path), now))
                {
                    expired.Add(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                errors[Path.GetFileName(path)] = exception.Message;
            }
        }

        return expired;
    }

    /// <summary>
    /// With a retention of 24 hours, a record written 25 hours ago is expired, and so is a missing
    /// one.
    /// </summary>
    private bool Expired(DateTime used, DateTime now) => used == DateTime.MinValue || now - used >= _retention;

    /// <summary>
    /// With all, every owned entry that is not busy is deleted. Otherwise Scan's result picks the
    /// work: under the limit with nothing expired returns at once; under the limit with expired
    /// entries visits only those; over the limit visits everything, summing sizes and keeping
    /// unexpired entries as eviction candidates.
    /// </summary>
    private DownloadCacheClearResult Clean(bool all, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var errors = new Dictionary<string, string>();
        var paths = Entries();
        var now = DateTime.UtcNow;
        // Only the over-limit pass tracks sizes; in every other case bytes stays 0 and the early
        // return below is taken.
        var recordSizes = !all;
        List<string>? scan = null;
        if (!all && (scan = Scan(paths, now, errors, token)) != null)
        {
            if (scan.Count == 0)
            {
                return new DownloadCacheClearResult(0, 0, errors);
            }

            paths = scan.ToArray();
            recordSizes = false;
        }

        var candidates = new List<(string Path, long? Bytes, DateTime Used)>();
        int busy = 0;
        long deleted = 0, bytes = 0;
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (!HasOwner(path))
                {
                    continue;
                }

                // A busy entry is counted and left alone. Ownership is rechecked under the lock
                // because another holder may have deleted the entry between the first check and
                // locking.
                using var ownerLock = LockEntry(path);
                if (!HasOwner(path))
                {
                    continue;
                }

                var entryBytes = ReadLength(Path.Combine(path, "payload"));
                if (recordSizes)
                {
                    bytes += entryBytes ?? 0;
                }

                var used = all ? DateTime.MinValue : LastUsed(path);
                if (all || Expired(used, now))
                {
                    DeleteEntry(path, entryBytes, ref deleted);
                }
                else if (recordSizes)
                {
                    candidates.Add((path, entryBytes, used));
                }
            }
            catch (DirectoryLockBusyException)
            {
                busy++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                errors[Path.GetFileName(path)] = exception.Message;
            }
        }

        if (recordSizes)
        {
            // Subtracting the bytes deleted as expired leaves the size of what remains.
            bytes -= deleted;
        }

        if (bytes <= _maxBytes)
        {
            return new DownloadCacheClearResult(deleted, busy, errors);
        }

        // Least recently used entries come first, with the path as a tie-breaker so the order is
        // deterministic.
        candidates.Sort((left, right) =>
        {
            var result = left.Used.CompareTo(right.Used);
            return result == 0 ? string.CompareOrdinal(left.Path, right.Path) : result;
        });
        foreach (var candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            if (bytes <= _maxBytes)
            {
                break;
            }

            // The recorded size is removed first and the size re-read under the lock is added
            // back; the finally block then subtracts whatever this pass deleted. With 150 bytes, a
            // limit of 100 and a 40-byte candidate: 150 - 40 + 40 - 40 = 110, so eviction
            // continues.
            bytes -= candidate.Bytes ?? 0;
            var before = deleted;
            try
            {
                using var ownerLock = LockEntry(candidate.Path, true);
                if (!HasOwner(candidate.Path))
                {
                    continue;
                }

                var replacement = ReadLength(Path.Combine(candidate.Path, "payload"));
                bytes += replacement ?? 0;
                // A touched record or a changed payload means the entry was used since the first
                // pass, so it is kept and its current size stays counted.
                if (LastUsed(candidate.Path) != candidate.Used || replacement != candidate.Bytes)
                {
                    continue;
                }

                DeleteEntry(candidate.Path, replacement, ref deleted);
            }
            catch (DirectoryLockBusyException)
            {
                // A busy entry stays in the cache, so its recorded size stays counted.
                bytes += candidate.Bytes ?? 0;
                busy++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                errors[Path.GetFileName(candidate.Path)] = exception.Message;
            }
            finally
            {
                bytes -= deleted - before;
            }
        }

        return new DownloadCacheClearResult(deleted, busy, errors);
    }

    /// <summary>
    /// The payload is deleted, and counted in deleted, only when its length is known. The directory
    /// is removed only if nothing else remains in it.
    /// </summary>
    private static void DeleteEntry(string path, long? bytes, ref long deleted)
    {
        if (bytes is { } length)
        {
            File.Delete(Path.Combine(path, "payload"));
            deleted += length;
        }

        foreach (var name in new[] { "record.json", "record.tmp" })
        {
            var file = Path.Combine(path, name);
            if (PathExists(file))
            {
                File.Delete(file);
            }
        }

        var owner = Path.Combine(path, OwnerMarker);
        if (PathExists(owner))
        {
            File.Delete(owner);
        }

        if (!System.IO.Directory.EnumerateFileSystemEntries(path).Any())
        {
            System.IO.Directory.Delete(path);
        }
    }

    /// <summary>
    /// An owned file-cache entry and its durable metadata.
    /// </summary>
    internal sealed class Entry : IDisposable
    {
        /// <summary>
        /// The owning cache supplies the root, the limit and Trim for release.
        /// </summary>
        private readonly DownloadCache _cache;
        private readonly string _path;
        /// <summary>
        /// The held entry lock; Dispose swaps it to null atomically, so the lock is released once
        /// even under repeated or concurrent calls.
        /// </summary>
        private FileStream? _owner;

        /// <summary>
        /// A present payload is only type-checked here. An unreadable record, a schema other than 1
        /// or a negative length is replaced by a default record, whose Complete is false.
        /// </summary>
        internal Entry(DownloadCache cache, string path, FileStream owner)
        {
            _cache = cache;
            _path = path;
            _owner = owner;
            PathExists(Payload);
            var recordPath = Path.Combine(path, "record.json");
            var exists = PathExists(recordPath);
            try
            {
                Record = exists
                    ? DirectoryFiles.ReadJson<CacheRecord>(recordPath, CacheJsonContext.Default.CacheRecord)
                    : new CacheRecord();
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                Record = new CacheRecord();
            }

            if (Record.Schema != 1 || Record.Length < 0)
            {
                Record = new CacheRecord();
            }
        }

        internal string Payload => Path.Combine(_path, "payload");

        internal CacheRecord Record { get; private set; }

        /// <summary>
        /// Serializing to record.tmp and flushing before the overwrite-move means a crash mid-write
        /// leaves the previous record.json intact; the write also refreshes the last-use time.
        /// </summary>
        internal void Save(CacheRecord record)
        {
            var temporary = Path.Combine(_path, "record.tmp");
            var final = Path.Combine(_path, "record.json");
            // These calls only reject links or directories at the two paths before anything is
            // written.
            PathExists(temporary);
            PathExists(final);
            using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, record, CacheJsonContext.Default.CacheRecord);
                stream.Flush(true);
            }

            File.Move(temporary, final, true);
            Record = record;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _owner, null) is not { } owner)
            {
                return;
            }

            try
            {
                if (PathExists(_cache._root, true) &&
                    PathExists(_cache.EntriesDirectory, true) &&
                    HasOwner(_path))
                {
                    // With a limit of 0, nothing outlives its release.
                    if (_cache._maxBytes == 0)
                    {
                        long _ = 0;
                        DeleteEntry(_path, ReadLength(Payload), ref _);
                    }
                    else if (Path.Combine(_path, "record.json") is var record && PathExists(record))
                    {
                        // Touching the record marks last use for both expiry and eviction order.
                        File.SetLastWriteTimeUtc(record, DateTime.UtcNow);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Trace.TraceWarning("Download cache release failed: {0}", exception.Message);
            }
            finally
            {
                // The lock is released before Trim so that cleanup can lock and evaluate this
                // entry as well.
                owner.Dispose();
            }

            _cache.Trim();
        }
    }
}

/// <summary>
/// A completed download's response-validator identity.
/// </summary>
internal sealed record CacheRecord
{
    /// <summary>
    /// 1 is the only accepted version; records with any other value are discarded on load.
    /// </summary>
    public int Schema { get; init; } = 1;

    public string? Source { get; init; }

    public string? EntityTag { get; init; }

    /// <summary>
    /// A negative length causes the record to be discarded on load.
    /// </summary>
    public long? Length { get; init; }

    public bool Complete { get; init; }
}
