/*
 * STAND-IN for the update metadata service, for development and tests. It serves one application
 * and channel from a folder that holds release archives and a plain "releases" file with one
 * release per line, oldest first: "<version> <archive file name> [notes...]". Sizes and SHA-256
 * digests are computed from the archives. Endpoints, as JsonUpdateChecker asks them:
 *   GET /update?appId=&channel=&rid=           200 with the newest release, 204 when there is none,
 *                                              404 for another application or channel
 *   GET /update/history?appId=&channel=&rid=&offset=   pages of releases, newest first
 *   GET /files/<archive>                       the archives, with Range, If-Range and a strong ETag
 * Start: dotnet run --project stubs/UpdateServer -- <folder> [--urls http://127.0.0.1:5080]
 *        [--app <id>] [--channel <name>] [--page-size <n>]
 */
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

namespace Dalvotec.UpdateServer;

public static class UpdateServer
{
    public static async Task Main(string[] args)
    {
        var app = Create(args);
        await app.RunAsync().ConfigureAwait(false);
    }

    /// <summary>Builds the server from the command line: the folder, then named options.</summary>
    public static WebApplication Create(string[] args)
    {
        string Option(string name, string fallback) =>
            Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        var folder = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : ".");
        var appId = Option("--app", "Dalvotec.Example");
        var channel = Option("--channel", "stable");
        var pageSize = int.Parse(Option("--page-size", "10"));
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(Option("--urls", "http://127.0.0.1:5080"));
        var app = builder.Build();

        // Read on each request, so releases added to the folder are served at once.
        Release[] Releases()
        {
            var path = Path.Combine(folder, "releases");
            if (!File.Exists(path)) return [];
            return File.ReadAllLines(path).Where(line => line.Trim().Length > 0).Select(line =>
            {
                var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                var archive = new FileInfo(Path.Combine(folder, parts[1]));
                using var stream = archive.OpenRead();
                return new Release(parts[0], parts[1], Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                    archive.Length, parts.Length > 2 ? parts[2] : "", archive.LastWriteTimeUtc);
            }).Reverse().ToArray();
        }

        // Only the served application and channel have releases here; any other is not found.
        app.MapGet("/update", (HttpRequest request) =>
            request.Query["appId"] != appId || request.Query["channel"] != channel ? Results.NotFound()
            : Releases() is [var latest, ..]
            ? Results.Json(new { version = latest.Version, url = "files/" + latest.File, sha256 = latest.Sha256,
                size = latest.Size, notes = latest.Notes })
            : Results.NoContent());
        app.MapGet("/update/history", (string rid, int? offset) =>
        {
            var releases = Releases();
            var start = Math.Max(offset ?? 0, 0);
            var items = releases.Skip(start).Take(pageSize).Select(release => new
            {
                version = release.Version, publishedAt = new DateTimeOffset(release.Published),
                notes = release.Notes, packageSize = release.Size,
            });
            int? next = start + pageSize < releases.Length ? start + pageSize : null;
            return Results.Json(new { appId, channel, rid, items, nextOffset = next });
        });
        // Static files send a strong ETag and answer Range and If-Range requests.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(folder),
            RequestPath = "/files",
            ServeUnknownFileTypes = true,
        });
        return app;
    }

    private sealed record Release(string Version, string File, string Sha256, long Size, string Notes, DateTime Published);
}
