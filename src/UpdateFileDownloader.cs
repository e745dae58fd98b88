/*
 * Fetches an update candidate's advertised file over HTTP or HTTPS and enforces a byte limit at
 * every stage. A candidate without a SHA-256 is streamed straight into a private file. A candidate
 * with one uses a DownloadCache entry keyed by that digest: a complete cached payload is returned,
 * or the file is downloaded into the entry, resuming from a partial prefix with Range and If-Range
 * requests. GetFileAsync picks the path and DownloadAsync drives the cached transfer; both use
 * Request, CheckEncoding, CheckLength and CopyAsync to build requests, reject encoded or mis-sized
 * responses and stream bytes under the limits. The instance owns its HttpClient only when it
 * created one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Dalvotec.Files.Internal;

namespace Dalvotec;

/// <summary>Downloads a candidate's advertised file and exposes only a verified cache file.</summary>
public sealed class UpdateFileDownloader : IUpdateFileProvider, IDisposable
{
    private const long DefaultMaxBytes = 4L * 1024 * 1024 * 1024;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose never disposes a client
    /// the caller supplied.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly string? _directory;
    private readonly long _maxBytes;
    private readonly DownloadCache _cache;
    private bool _disposed;

    /// <summary>Initializes a new downloader.</summary>
    public UpdateFileDownloader(
        HttpClient? httpClient = null,
        string? directory = null,
        long maxBytes = DefaultMaxBytes,
        long maxCacheBytes = DefaultMaxBytes,
        TimeSpan? cacheRetention = null)
    {
        if (directory is not null) ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // A zero or negative limit is rejected; maxCacheBytes is not checked here and goes to the
        // cache as given.
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        // Null leaves the directory unset; a relative path is resolved once, here, against the
        // current directory.
        _directory = directory is null ? null : Path.GetFullPath(directory);
        _maxBytes = maxBytes;
        // Retention defaults to seven days when cacheRetention is null.
        _cache = new(directory, maxCacheBytes, cacheRetention ?? TimeSpan.FromDays(7));
        _httpClient = httpClient ?? new HttpClient();
        _ownsHttpClient = httpClient is null;
    }

    /// <inheritdoc />
    public async Task<UpdateFile> GetFileAsync(UpdateCandidate candidate,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        var artifact = candidate.Artifact ?? throw new InvalidOperationException("The candidate has no artifact metadata.");
        var uri = artifact.DownloadUri ?? throw new InvalidOperationException("The candidate has no download URI.");
        // Relative URIs and schemes other than http and https are rejected before any request is
        // made.
        if (uri is not { IsAbsoluteUri: true } || !(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            throw new InvalidDataException("The download URI must use HTTP or HTTPS.");
        // An advertised length is checked up front; a missing length passes here and is bounded
        // later by CheckLength and CopyAsync.
        if (artifact.Length > _maxBytes)
            throw new InvalidDataException("The update file exceeds the configured file size limit.");

        // Without a digest there is no cache key, so the file goes into a fresh private file and
        // is never cached.
        if (artifact.Sha256 is null)
        {
            return await UpdateFile.CreatePrivateAsync(_directory, async output =>
            {
                using var request = Request(uri, 0, null);
                using var response = await _httpClient.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // EnsureSuccessStatusCode accepts any 2xx, but this request sent no Range header
                // and needs the whole body, so every status except 200 is refused.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new InvalidDataException("Expected a complete update response.");
                CheckEncoding(response);
                var responseLength = response.Content.Headers.ContentLength;
                CheckLength(artifact.Length, responseLength);
                // The advertised length takes precedence over Content-Length as the expected
                // total; if both are null, only the byte limit applies.
                await CopyAsync(response, output, 0, artifact.Length ?? responseLength,
                    responseLength, progress, cancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        _cache.Trim(cancellationToken);
        // The entry is keyed by the digest string, so candidates with the same SHA-256 share one
        // payload file whatever their URL.
        var entry = await _cache.AcquireAsync(artifact.Sha256, cancellationToken).ConfigureAwait(false);
        try
        {
            if (entry.Record.Complete && File.Exists(entry.Payload))
            {
                var cached = new FileInfo(entry.Payload).Length;
                if (cached <= _maxBytes)
                {
                    // Passing true marks the file as reused. The entry now travels inside the
                    // returned file, so it is not disposed here.
                    var verified = UpdateFile.FromCache(entry.Payload, entry, true);
                    // Reports a finished transfer at once, so observers see completion even though
                    // nothing was downloaded.
                    progress?.Report(new UpdateProgress(
                        UpdateProgressStage.Downloading,
                        verified.Length,
                        verified.Length));
                    return verified;
                }

                // A payload that fails current safety limits cannot be trusted or
                // offered as an archive. Remove it and fetch a fresh bounded copy.
                File.Delete(entry.Payload);
            }

            // True when the payload was resumed from an existing prefix or a 416 confirmed it
            // complete; false for a fresh full download.
            var reused = await DownloadAsync(uri,
                artifact, entry, progress, cancellationToken).ConfigureAwait(false);
            return UpdateFile.FromCache(entry.Payload, entry, reused);
        }
        catch
        {
            // The entry is disposed only on failure; on success the returned UpdateFile holds it.
            entry.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Saves progress in the entry's record as it goes, so an interrupted transfer leaves a prefix,
    /// its source and its tag for the next call to resume.
    /// </summary>
    private async Task<bool> DownloadAsync(Uri uri, UpdateArtifact artifact, DownloadCache.Entry entry,
        IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        // The source is a hex SHA-256 of the absolute URI, so an ETag saved for one URL is only
        // ever sent back to that same URL.
        var source = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
        // A prefix is reused only if an earlier attempt recorded a source. Example: 1000 bytes on
        // disk and a recorded source give offset 1000.
        var offset = entry.Record.Source is not null && File.Exists(entry.Payload)
            ? new FileInfo(entry.Payload).Length
            : 0L;
        // A prefix longer than the byte limit or the advertised length cannot be part of a valid
        // download, so the transfer starts over from zero.
        if (offset > _maxBytes || artifact.Length is { } advertisedLength && offset > advertisedLength)
            offset = 0;

        // The loop makes at most two passes. The first 416 that does not prove completion resets
        // the offset to zero once; a second 416 falls through to EnsureSuccessStatusCode and
        // throws.
        for (var attempt = 0; ; attempt++)
        {
            using var request = Request(uri,
                offset,
                entry.Record.Source == source ? entry.Record.EntityTag : null);
            using var response = await _httpClient.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable &&
                offset > 0 && response.Content.Headers.ContentRange?.Length == offset)
            {
                // Completion is accepted when no length was advertised or the advertised length
                // equals the prefix; otherwise the retry below applies.
                if (artifact.Length is not { } expectedLength || expectedLength == offset)
                {
                    entry.Save(entry.Record with { Complete = true, Length = offset });
                    return true;
                }
            }

            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && offset > 0 && attempt is 0)
            {
                offset = 0;
                continue;
            }

            response.EnsureSuccessStatusCode();
            CheckEncoding(response);
            long? responseLength = response.Content.Headers.ContentLength;
            long? reportedLength;
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                var range = response.Content.Headers.ContentRange;
                // The range must start exactly at the prefix, have an end and agree with
                // Content-Length. Example: offset 1000 and "bytes 1000-4999/5000" give 4000
                // remaining bytes and a total of 5000.
                if (offset is 0 || range?.Unit != "bytes" || range.From != offset ||
                    range.To is null || range.To < offset ||
                    responseLength != null && responseLength != range.To - offset + 1)
                    throw new InvalidDataException("The resumed response range does not match the cached prefix.");
                // When the server gives "*" as the total, the length stored by the earlier attempt
                // is used instead.
                reportedLength = range.Length ?? entry.Record.Length;
                responseLength = range.To - offset + 1;
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                // A 200 means the server ignored the range or If-Range did not match, so the body
                // is the whole file and the prefix is discarded.
                offset = 0;
                reportedLength = responseLength;
            }
            else throw new InvalidDataException("Unexpected update response status.");

            CheckLength(artifact.Length, reportedLength);
            var total = artifact.Length ?? reportedLength;
            var eTag = response.Headers.ETag;
            // Only strong ETags are kept, because Request sends If-Range only for strong tags.
            string? strongTag = eTag is { IsWeak: false } ? eTag.ToString() : null;
            // This record is saved before any bytes are written and does not set Complete, so a
            // crash mid-copy leaves a record the next attempt can resume from.
            var progressRecord = new CacheRecord { Source = source, EntityTag = strongTag, Length = total };
            await using var output = new FileStream(entry.Payload, FileMode.OpenOrCreate,
                FileAccess.Write, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Truncating to the offset drops any bytes past the validated prefix, or the whole
            // file after a 200.
            output.SetLength(offset);
            output.Position = offset;
            entry.Save(progressRecord);
            progress?.Report(new UpdateProgress(UpdateProgressStage.Downloading, offset, total));
            await CopyAsync(response, output, offset, total, responseLength, progress, token).ConfigureAwait(false);
            entry.Save(progressRecord with { Complete = true, Length = output.Length });
            // True only when bytes were appended to an existing prefix.
            return offset is not 0;
        }
    }

    private static HttpRequestMessage Request(Uri uri, long offset, string? tag)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // Asking for identity encoding keeps Content-Length and byte ranges measured in raw file
        // bytes, which resuming depends on.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        if (offset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(offset, null);
            // With If-Range, the server sends the full file with 200 instead of a range if the
            // resource changed; HTTP allows only strong tags there.
            if (EntityTagHeaderValue.TryParse(tag, out var parsed) && parsed is { IsWeak: false })
                request.Headers.IfRange = new RangeConditionHeaderValue(parsed);
        }
        return request;
    }

    private static void CheckEncoding(HttpResponseMessage response)
    {
        // An empty Content-Encoding list passes; any value other than identity throws.
        if (response.Content.Headers.ContentEncoding.Any(value => !value.Equals("identity",
                StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Encoded update responses cannot be used as archive bytes.");
    }

    private void CheckLength(long? expected, long? actual)
    {
        // A null on either side skips the comparison; a null actual also passes the limit check.
        if (expected is { } exact && actual is { } reported && exact != reported)
            throw new UpdateFileIntegrityException("The response length does not match the candidate.");
        if (actual > _maxBytes) throw new InvalidDataException("The response exceeds the configured file size limit.");
    }

    private async Task CopyAsync(HttpResponseMessage response, Stream output, long offset,
        long? total, long? remaining, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        var buffer = new byte[64 * 1024];
        // Counting from the offset makes the limits and progress refer to the whole file, not just
        // to this response.
        long completed = offset;
        int count;
        while ((count = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            completed += count;
            // The checks run before the write, so an oversized chunk never reaches disk. Example:
            // limit 100, offset 90 and a 20-byte read give 110 and throw.
            if (completed > _maxBytes || total is { } expected && completed > expected ||
                remaining is { } expectedRemaining && completed - offset > expectedRemaining)
                throw new InvalidDataException("The downloaded update file exceeds the allowed size.");
            await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
            progress?.Report(new UpdateProgress(UpdateProgressStage.Downloading, completed, total));
        }

        // A short body fails here; with no total and no response length, any size up to the limit
        // is accepted.
        if (total is { } exactTotal && completed != exactTotal || remaining is { } expectedBytes && completed - offset != expectedBytes)
            throw new IOException("The update response ended before the complete archive was received.");
        await output.FlushAsync(token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<DownloadCacheInfo> GetDownloadCacheInfoAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The cache call runs synchronously, and its result is wrapped in a completed task.
        return Task.FromResult(_cache.GetInfo(cancellationToken));
    }

    /// <inheritdoc />
    public Task<DownloadCacheClearResult> ClearDownloadCacheAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Task.FromResult(_cache.Clear(cancellationToken));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A client supplied by the caller stays open; repeat calls return early at the flag check.
        if (_ownsHttpClient) _httpClient.Dispose();
    }
}
