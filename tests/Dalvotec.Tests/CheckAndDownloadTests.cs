/*
 * Jobs that start at the metadata service: register and resolve, check, history, download (fresh,
 * from the cache, resumed), cache info and clear, verify; then the rules they rest on.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Dalvotec.Directory;
using Dalvotec.Files.Internal;
using Dalvotec.Internal;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalvotec.Tests;

/// <summary>
/// Each test builds its own Scratch folder and, where it needs one, its own server, so no state is
/// shared between tests or with the machine's real download or install folders.
/// </summary>
public sealed class CheckAndDownloadTests
{
    /// <summary>
    /// The app id matches the UpdateServer default for --app, and the JSON checker rejects history
    /// pages that name another application. TargetDirectory is created up front, while the
    /// downloads folder is only a path.
    /// </summary>
    private static UpdateOptions Options(Scratch scratch) => new()
    {
        AppId = "Dalvotec.Example", DownloadDirectory = scratch.Path("downloads"), TargetDirectory = scratch.Dir("install"),
    };

    [Fact]
    public void RegisterAndResolve()
    {
        using var scratch = new Scratch();
        // Port 1 is never contacted: this test only resolves services and does not check or
        // download.
        var services = new ServiceCollection().AddDalvotec(new Uri("http://127.0.0.1:1/update"), Options(scratch));
        using var provider = services.BuildServiceProvider();
        Assert.IsType<UpdateManager>(provider.GetRequiredService<IUpdateManager>());
        // Both service types must resolve to one executor instance, so the lock and state it keeps
        // are not split between two copies.
        Assert.Same(provider.GetRequiredService<DirectoryUpdateExecutor>(), provider.GetRequiredService<IUpdateExecutor>());
        // Without a URL in either place the checker cannot be built.
        using var withoutUrl = new ServiceCollection().AddDalvotec(new UpdateOptions()).BuildServiceProvider();
        // Building the provider succeeds; the missing update URL only surfaces when the checker
        // itself is resolved.
        Assert.Throws<UpdateSourceConfigurationException>(() => withoutUrl.GetRequiredService<IUpdateChecker>());
    }

    [Fact]
    public async Task CheckAnswersEachStatus()
    {
        using var scratch = new Scratch();
        var folder = scratch.Dir("releases");
        await using var server = await Server.StartAsync(folder);
        var checker = JsonUpdateChecker.FromOptions(Options(scratch), server.UpdateUrl);
        // The folder has no releases file yet, so the server's list is empty. It answers 204,
        // which maps to NoRelease rather than to an error.
        Assert.Equal(UpdateCheckStatus.NoRelease, (await checker.CheckAsync("1.0.0")).Status);

        Releases.Zip(Path.Combine(folder, "app.zip"), Releases.App("two"));
        Releases.List(folder, ("1.2.0", "app.zip"));
        // The installed 1.2.0-beta.2 is a prerelease of the served 1.2.0, so it sorts below it and
        // an update is offered.
        var available = await checker.CheckAsync("1.2.0-beta.2");
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, available.Status);
        var artifact = available.Update!.Artifact!;
        // The server sends the relative URL "files/app.zip", and the checker resolves it against
        // the update URL.
        Assert.Equal(server.File("app.zip"), artifact.DownloadUri);
        Assert.Equal(new FileInfo(Path.Combine(folder, "app.zip")).Length, artifact.Length);
        // The server sends lowercase hex, but the artifact holds uppercase, so the checker
        // normalizes the digest.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, "app.zip")))), artifact.Sha256);
        // "1.2" compares equal to 1.2.0; a missing patch number counts as zero.
        Assert.Equal(UpdateCheckStatus.Current, (await checker.CheckAsync("1.2")).Status);
        // Versions compare by number, not as text: 10 > 2, so 1.10.0 is newer than 1.2.0. No
        // candidate is exposed in that case.
        var newer = await checker.CheckAsync("1.10.0");
        Assert.Equal(UpdateCheckStatus.InstalledNewer, newer.Status);
        Assert.Null(newer.Update);
    }

    [Fact]
    public async Task HistoryPagesToTheEnd()
    {
        using var scratch = new Scratch();
        var folder = scratch.Dir("releases");
        Releases.Zip(Path.Combine(folder, "app.zip"), Releases.App("x"));
        // The file lists releases oldest first; the server reverses them, so pages run newest
        // first.
        Releases.List(folder, ("1.0.0", "app.zip"), ("1.1.0", "app.zip"), ("1.2.0", "app.zip"));
        await using var server = await Server.StartAsync(folder, pageSize: 2);
        var services = new ServiceCollection().AddDalvotec(server.UpdateUrl, Options(scratch));
        using var provider = services.BuildServiceProvider();
        var manager = provider.GetRequiredService<IUpdateManager>();
        var first = await manager.GetHistoryAsync();
        // Page size 2 with offset 0 returns 1.2.0 and 1.1.0. Because 0 + 2 < 3, nextOffset is 2.
        Assert.Equal(["1.2.0", "1.1.0"], first.Items.Select(item => item.Version));
        var last = await manager.GetHistoryAsync(first.NextOffset!.Value);
        // Offset 2 returns only 1.0.0. Because 2 + 2 is not below 3, nextOffset is null, which
        // ends paging.
        Assert.Equal(["1.0.0"], last.Items.Select(item => item.Version));
        Assert.Null(last.NextOffset);
        // The server would clamp a negative offset to 0, so this exception must come from the
        // client before any request.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => manager.GetHistoryAsync(-1));

        // A page that names another application is not this one's history.
        var other = JsonUpdateChecker.FromOptions(new UpdateOptions { AppId = "Other" }, server.UpdateUrl);
        // The history endpoint echoes the served appId whatever is asked, so only the client's
        // comparison with its own AppId rejects the page.
        await Assert.ThrowsAsync<InvalidDataException>(() => other.GetHistoryAsync());
    }

    [Fact]
    public async Task DownloadFreshResumedAndCachedThenClear()
    {
        using var scratch = new Scratch();
        var folder = scratch.Dir("releases");
        // Three MiB of random data keeps the transfer running well past the 256 KiB cancel point.
        var bytes = RandomNumberGenerator.GetBytes(3 * 1024 * 1024);
        File.WriteAllBytes(Path.Combine(folder, "big.bin"), bytes);
        await using var server = await Server.StartAsync(folder);
        var candidate = new UpdateCandidate("2.0.0", new UpdateArtifact(server.File("big.bin"), bytes.Length,
            Convert.ToHexString(SHA256.HashData(bytes))));
        using var downloader = new UpdateFileDownloader(directory: scratch.Path("downloads"));

        // Cancelled part-way, the transfer leaves a prefix that the next call resumes with a range.
        using (var cancel = new CancellationTokenSource())
        {
            // Cancels the token once more than 256 KiB is reported, leaving a partial file in the
            // cache.
            var progress = new SyncProgress(report => { if (report.Completed > 256 * 1024) cancel.Cancel(); });
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => downloader.GetFileAsync(candidate, progress, cancel.Token));
        }
        // Reused is true because the prefix from the cancelled call was kept and only the rest was
        // fetched.
        using (var resumed = await downloader.GetFileAsync(candidate))
        {
            Assert.True(resumed.Reused);
            Assert.Equal(bytes, File.ReadAllBytes(resumed.FilePath));
            // A held entry counts as retained and cannot be cleared.
            Assert.Equal(new DownloadCacheInfo(bytes.Length, bytes.Length), await downloader.GetDownloadCacheInfoAsync());
            var busy = await downloader.ClearDownloadCacheAsync();
            // A held entry is skipped: nothing is deleted and one entry is reported as busy.
            Assert.Equal((0L, 1), (busy.DeletedBytes, busy.Busy));
        }

        // With the archive gone from the server, only the cache can answer.
        File.Delete(Path.Combine(folder, "big.bin"));
        // With the digest known, a complete cached entry answers without any request, so the
        // missing archive does not matter.
        using (var cached = await downloader.GetFileAsync(candidate))
        {
            Assert.True(cached.Reused);
            Assert.Equal(bytes.Length, cached.Length);
            Assert.Equal(bytes, File.ReadAllBytes(cached.FilePath));
        }
        // After the handle is disposed the entry is no longer busy, so all 3 MiB are deleted.
        var cleared = await downloader.ClearDownloadCacheAsync();
        Assert.Equal(bytes.Length, cleared.DeletedBytes);
        Assert.Equal(new DownloadCacheInfo(0, 0), await downloader.GetDownloadCacheInfoAsync());
    }

    [Fact]
    public async Task FreshDownloadWithoutDigestIsPrivateAndRemovedOnRelease()
    {
        using var scratch = new Scratch();
        var folder = scratch.Dir("releases");
        File.WriteAllBytes(Path.Combine(folder, "small.bin"), [1, 2, 3, 4]);
        await using var server = await Server.StartAsync(folder);
        using var downloader = new UpdateFileDownloader(directory: scratch.Path("downloads"));
        // This artifact has no length or digest, so the file cannot be keyed in the cache. It is a
        // private file, not a reused entry.
        var file = await downloader.GetFileAsync(new UpdateCandidate("1", new UpdateArtifact(server.File("small.bin"))));
        Assert.False(file.Reused);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(file.FilePath));
        // Disposing a private file deletes it.
        file.Dispose();
        Assert.False(File.Exists(file.FilePath));
    }

    [Fact]
    public async Task DownloaderRefusals()
    {
        using var scratch = new Scratch();
        var body = new byte[] { 1, 2, 3, 4 };
        // The default length of 4 matches the canned body, so each case fails for its own reason
        // only.
        UpdateCandidate Candidate(string uri, long? length = 4) => new("1", new UpdateArtifact(new Uri(uri), length));
        async Task<Exception> Fails(HttpClient client, UpdateCandidate candidate, long maxBytes = 100)
        {
            // maxBytes caps the download size; it is 100 unless a case passes another value.
            using var downloader = new UpdateFileDownloader(client, scratch.Path("downloads"), maxBytes);
            return await Assert.ThrowsAnyAsync<Exception>(() => downloader.GetFileAsync(candidate));
        }

        // Only http(s) URLs are fetched; ftp is refused as bad data.
        Assert.IsType<InvalidDataException>(await Fails(new HttpClient(), Candidate("ftp://127.0.0.1/a")));
        // A declared length of 101 already exceeds the cap of 100, so the download is refused.
        Assert.IsType<InvalidDataException>(await Fails(new HttpClient(), Candidate("http://127.0.0.1/a", 101)));
        // The body has 4 bytes but the artifact claims 5, so the mismatch is an integrity failure,
        // not bad data.
        Assert.IsType<UpdateFileIntegrityException>(await Fails(CannedHandler.Client(HttpStatusCode.OK, body), Candidate("http://127.0.0.1/a", 5)));
        // A content-encoded body is refused, because its bytes would not match the declared length
        // and digest.
        Assert.IsType<InvalidDataException>(await Fails(CannedHandler.Client(HttpStatusCode.OK, body,
            response => response.Content.Headers.ContentEncoding.Add("gzip")), Candidate("http://127.0.0.1/a")));
        // With no declared length, the cap of 3 is enforced while reading the 4-byte body.
        Assert.IsType<InvalidDataException>(await Fails(CannedHandler.Client(HttpStatusCode.OK, body), Candidate("http://127.0.0.1/a", null), maxBytes: 3));
        // Nothing partial is left behind.
        Assert.Empty(System.IO.Directory.Exists(scratch.Path("downloads")) ? System.IO.Directory.GetFiles(scratch.Path("downloads")) : []);
    }

    [Fact]
    public async Task VerifyChecksLengthAndDigest()
    {
        using var scratch = new Scratch();
        var file = await UpdateFile.CreatePrivateAsync(scratch.Root, output => output.WriteAsync(new byte[] { 7, 8, 9 }).AsTask());
        var digest = Convert.ToHexString(SHA256.HashData(new byte[] { 7, 8, 9 })).ToLowerInvariant();
        var verifier = new Sha256Verifier();
        // A lowercase expected digest is accepted, and the verified result carries it in
        // uppercase.
        var verified = await verifier.VerifyAsync(new UpdateCandidate("1", new UpdateArtifact(null, 3, digest)), file);
        Assert.Equal(digest.ToUpperInvariant(), verified.Sha256);
        // Without a digest nothing is hashed, and the result's Sha256 is null.
        Assert.Null((await verifier.VerifyAsync(new UpdateCandidate("1", new UpdateArtifact(null)), file)).Sha256);
        // A declared length of 4 against the 3-byte file fails on length alone.
        await Assert.ThrowsAsync<UpdateFileIntegrityException>(() =>
            verifier.VerifyAsync(new UpdateCandidate("1", new UpdateArtifact(null, 4, digest)), file));
        await Assert.ThrowsAsync<UpdateFileIntegrityException>(() =>
            verifier.VerifyAsync(new UpdateCandidate("1", new UpdateArtifact(null, 3, new string('0', 64))), file));
    }

    [Fact]
    public void CheckResultStatusAndLatestAgree()
    {
        var candidate = new UpdateCandidate("2", null);
        // A status and a candidate must agree: NoRelease must not carry one, Current must have
        // one, and an undefined status value is refused.
        Assert.Throws<ArgumentException>(() => new UpdateCheckResult(UpdateCheckStatus.NoRelease, candidate));
        Assert.Throws<ArgumentException>(() => new UpdateCheckResult(UpdateCheckStatus.Current));
        Assert.Throws<ArgumentException>(() => new UpdateCheckResult((UpdateCheckStatus)9, candidate));
        Assert.Same(candidate, new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, candidate).Update);
        // When the latest release is not supported, the result keeps its status but exposes no
        // update. Current likewise hides its candidate.
        Assert.Null(new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, candidate, latestIsSupported: false).Update);
        Assert.Null(new UpdateCheckResult(UpdateCheckStatus.Current, candidate).Update);
    }

    [Fact]
    public void Sha256ValueNormalizes()
    {
        // Surrounding spaces are trimmed and letters uppercased. The value must be exactly 64 hex
        // digits, so 63 characters, a non-hex letter or blank input are refused.
        Assert.Equal(new string('A', 64), Sha256Value.Normalize(" " + new string('a', 64) + " "));
        Assert.Throws<ArgumentException>(() => Sha256Value.Normalize(new string('a', 63)));
        Assert.Throws<ArgumentException>(() => Sha256Value.Normalize(new string('g', 64)));
        Assert.Throws<ArgumentException>(() => Sha256Value.Normalize(" "));
    }

    [Fact]
    public async Task CacheExpiresAndEvictsLeastRecentlyUsed()
    {
        using var scratch = new Scratch();
        // The cache holds at most 100 bytes, and entries expire after one day.
        var cache = new DownloadCache(scratch.Root, 100, TimeSpan.FromDays(1));
        async Task<string> Put(char hash, DateTime used)
        {
            using (var entry = await cache.AcquireAsync(new string(hash, 64), CancellationToken.None))
            {
                File.WriteAllBytes(entry.Payload, new byte[40]);
                // Each entry has a 40-byte payload and a complete record.
                entry.Save(new CacheRecord { Complete = true, Length = 40 });
            }
            var record = scratch.Path("entries", new string(hash, 64), "record.json");
            // Trim reads the record's last write time as the entry's last use, so setting it
            // places each entry in time.
            File.SetLastWriteTimeUtc(record, used);
            return record;
        }

        // Two days old is past the one-day limit, so Trim removes the entry even though 40 bytes
        // fit under the cap.
        var expired = await Put('a', DateTime.UtcNow.AddDays(-2));
        cache.Trim();
        Assert.False(File.Exists(expired));

        // Three entries make 120 bytes, over the cap. Dropping the least recently used ('b')
        // leaves 80, so 'c' and 'd' stay.
        var oldest = await Put('b', DateTime.UtcNow.AddHours(-3));
        var middle = await Put('c', DateTime.UtcNow.AddHours(-2));
        var newest = await Put('d', DateTime.UtcNow.AddHours(-1));
        cache.Trim();
        Assert.Equal([false, true, true], new[] { oldest, middle, newest }.Select(File.Exists));
    }
}
