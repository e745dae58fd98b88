/*
 * Asks an update metadata service over HTTP for the newest release and for pages of release
 * history. Both requests name the application, the channel and the running platform (RID) in the
 * query; the check goes to the endpoint itself and history to "<endpoint path>/history" with an
 * offset. A check is answered with 204 when there is no release and with 200 and an UpdateFeed
 * otherwise; the feed's url may be relative to the endpoint. Versions are compared as numeric
 * release parts followed by an optional prerelease, as semantic versions order them. The instance
 * owns its HttpClient.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using Dalvotec.Internal;
using Dalvotec.Sources.Internal;

namespace Dalvotec;

/// <summary>Checks a JSON update metadata service for releases.</summary>
public sealed class JsonUpdateChecker : IUpdateChecker, IDisposable
{
    private readonly HttpClient _httpClient = new();
    private readonly Uri _endpoint;
    private readonly string _appId;
    private readonly string _channel;

    private JsonUpdateChecker(Uri endpoint, string appId, string channel)
    {
        _endpoint = endpoint;
        _appId = appId;
        _channel = channel;
    }

    /// <summary>Creates a checker for <paramref name="updateUrl"/>, else for the options' own URL.</summary>
    /// <exception cref="UpdateSourceConfigurationException">No absolute HTTP or HTTPS URL is given.</exception>
    public static JsonUpdateChecker FromOptions(UpdateOptions options, Uri? updateUrl)
    {
        ArgumentNullException.ThrowIfNull(options);
        var endpoint = updateUrl ?? options.UpdateUrl;
        if (endpoint is not { IsAbsoluteUri: true } ||
            !(endpoint.Scheme == Uri.UriSchemeHttp || endpoint.Scheme == Uri.UriSchemeHttps))
            throw new UpdateSourceConfigurationException("An absolute HTTP or HTTPS update URL is required.");
        var appId = options.AppId ?? Assembly.GetEntryAssembly()?.GetName().Name;
        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(options.Channel))
            throw new UpdateSourceConfigurationException("An application id and a channel are required.");
        return new JsonUpdateChecker(endpoint, appId, options.Channel);
    }

    /// <inheritdoc />
    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        var current = ParseVersion(currentVersion)
            ?? throw new ArgumentException("The current version is not a valid version.", nameof(currentVersion));
        using var response = await _httpClient.GetAsync(Address("", null), cancellationToken).ConfigureAwait(false);
        // 204 is how the service says that no release exists for this platform.
        if (response.StatusCode == HttpStatusCode.NoContent)
            return new UpdateCheckResult(UpdateCheckStatus.NoRelease);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode != HttpStatusCode.OK)
            throw new InvalidDataException("Unexpected update metadata response status.");
        var feed = await response.Content.ReadFromJsonAsync(UpdateFeedJsonContext.Default.UpdateFeed,
            cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("The update metadata is empty.");

        var latest = ParseVersion(feed.Version)
            ?? throw new InvalidDataException("The update metadata has an invalid version.");
        // A relative url is resolved against the endpoint that answered.
        if (string.IsNullOrWhiteSpace(feed.Url) || !Uri.TryCreate(_endpoint, feed.Url, out var download) ||
            !(download.Scheme == Uri.UriSchemeHttp || download.Scheme == Uri.UriSchemeHttps))
            throw new InvalidDataException("The update metadata has an invalid download URL.");
        string sha256;
        try { sha256 = Sha256Value.Normalize(feed.Sha256); }
        catch (ArgumentException error) { throw new InvalidDataException("The update metadata has an invalid SHA-256.", error); }

        var order = Compare(latest, current);
        var status = order > 0 ? UpdateCheckStatus.UpdateAvailable
            : order < 0 ? UpdateCheckStatus.InstalledNewer : UpdateCheckStatus.Current;
        return new UpdateCheckResult(status,
            new UpdateCandidate(feed.Version, new UpdateArtifact(download, feed.Size, sha256)));
    }

    /// <inheritdoc />
    public async Task<UpdateHistory?> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        using var response = await _httpClient.GetAsync(Address("/history", offset), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var page = await response.Content.ReadFromJsonAsync(
            UpdateHistoryResponseJsonContext.Default.UpdateHistoryResponse, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The update history is empty.");
        // A page for another application, channel or platform is not this one's history.
        if (page.AppId != _appId || page.Channel != _channel || page.Rid != RuntimeInformation.RuntimeIdentifier ||
            page.Items is null)
            throw new InvalidDataException("The update history does not belong to this application.");
        return new UpdateHistory { Items = page.Items, NextOffset = page.NextOffset };
    }

    /// <inheritdoc />
    public void Dispose() => _httpClient.Dispose();

    private Uri Address(string suffix, int? offset)
    {
        var builder = new UriBuilder(_endpoint);
        if (suffix.Length > 0) builder.Path = builder.Path.TrimEnd('/') + suffix;
        var query = $"appId={Uri.EscapeDataString(_appId)}&channel={Uri.EscapeDataString(_channel)}" +
            $"&rid={Uri.EscapeDataString(RuntimeInformation.RuntimeIdentifier)}" +
            (offset is { } value ? $"&offset={value}" : "");
        builder.Query = builder.Query.Length > 1 ? builder.Query[1..] + "&" + query : query;
        return builder.Uri;
    }

    /// <summary>
    /// Reads "1.2.3", "1.2.3-beta.1" or "1.2.3+build" into release parts (missing parts are 0)
    /// and prerelease identifiers; build metadata is ignored. Null when the text is no version.
    /// </summary>
    internal static (Version Release, string[]? Prerelease)? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        if (value.IndexOf('+') is var plus and >= 0) value = value[..plus];
        var dash = value.IndexOf('-');
        var release = dash < 0 ? value : value[..dash];
        var prerelease = dash < 0 ? null : value[(dash + 1)..].Split('.');
        if (!release.Contains('.')) release += ".0";
        if (release.Any(char.IsWhiteSpace) || !Version.TryParse(release, out var version) ||
            prerelease is not null && prerelease.Any(part => part.Length == 0))
            return null;
        return (new Version(version.Major, version.Minor, Math.Max(version.Build, 0),
            Math.Max(version.Revision, 0)), prerelease);
    }

    private static int Compare((Version Release, string[]? Prerelease) left, (Version Release, string[]? Prerelease) right)
    {
        var order = left.Release.CompareTo(right.Release);
        if (order != 0) return order;
        // A release without a prerelease ranks above every prerelease of the same numbers.
        if (left.Prerelease is null || right.Prerelease is null)
            return (left.Prerelease is null ? 1 : 0) - (right.Prerelease is null ? 1 : 0);
        for (var i = 0; i < Math.Min(left.Prerelease.Length, right.Prerelease.Length); i++)
        {
            string a = left.Prerelease[i], b = right.Prerelease[i];
            var numericA = ulong.TryParse(a, out var x);
            var numericB = ulong.TryParse(b, out var y);
            // Numeric identifiers compare as numbers and rank below alphanumeric ones.
            order = numericA && numericB ? x.CompareTo(y)
                : numericA != numericB ? (numericA ? -1 : 1) : string.CompareOrdinal(a, b);
            if (order != 0) return Math.Sign(order);
        }
        return left.Prerelease.Length.CompareTo(right.Prerelease.Length);
    }
}
