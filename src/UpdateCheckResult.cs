/*
 * Holds the outcome of one update check as an immutable value. The constructor refuses an
 * undefined status, and a status that disagrees with whether a latest release is present. The
 * computed Update property then combines the status with platform support to choose what to offer.
 */
namespace Dalvotec;

/// <summary>
/// A typed update check outcome. HTTP 204 and HTTP 200 remain transport
/// encodings; callers should not branch on bare strings or optional objects.
/// </summary>
public sealed record UpdateCheckResult
{
    /// <summary>Creates a check outcome.</summary>
    /// <param name="status">Client relationship to the newest release.</param>
    /// <param name="latest">Newest release metadata, absent only for no releases.</param>
    /// <param name="minimumSupportedVersion">Oldest client version accepted by
    /// the update service.</param>
    /// <param name="isRequired">The update service requires installing the latest release.</param>
    /// <param name="latestIsSupported">Latest artifact runs on this operating system.</param>
    /// <exception cref="ArgumentException">The status and release are contradictory.</exception>
    public UpdateCheckResult(
        UpdateCheckStatus status,
        UpdateCandidate? latest = null,
        string? minimumSupportedVersion = null,
        bool isRequired = false,
        bool latestIsSupported = true)
    {
        // The two booleans must match, so NoRelease needs a null latest and any other status needs
        // one. For example, NoRelease with a candidate throws, and UpdateAvailable with null
        // throws. A status cast from an out-of-range integer also fails here.
        if (!Enum.IsDefined(status) || (status == UpdateCheckStatus.NoRelease) != (latest is null))
        {
            // The error names latest as the parameter even when the status is what fails.
            throw new ArgumentException("The check status and latest release must agree.", nameof(latest));
        }

        // Only status and latest are checked. The minimum version and both flags are stored as
        // given, so IsRequired can be true even when no release exists.
        Status = status;
        Latest = latest;
        MinimumSupportedVersion = minimumSupportedVersion;
        IsRequired = isRequired;
        LatestIsSupported = latestIsSupported;
    }

    /// <summary>Client relationship to the newest release.</summary>
    public UpdateCheckStatus Status { get; }

    /// <summary>Newest release metadata, absent only for no releases.</summary>
    public UpdateCandidate? Latest { get; }

    /// <summary>Oldest client version accepted by the update service.</summary>
    public string? MinimumSupportedVersion { get; }

    /// <summary>The update service requires installing the latest release.</summary>
    public bool IsRequired { get; }

    /// <summary>Latest artifact runs on this operating system.</summary>
    public bool LatestIsSupported { get; }

    /// <summary>
    /// Returns the installable artifact only when the feed contains one and it
    /// runs on the current operating system. This preserves "newer" as the
    /// feed's metadata while "offer" means "will work here".
    /// </summary>
    public UpdateCandidate? Update => Status is UpdateCheckStatus.UpdateAvailable
        && LatestIsSupported ? Latest : null;
}
