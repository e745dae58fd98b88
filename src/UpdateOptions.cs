/*
 * Settings for the default services that AddDalvotec registers: where metadata comes from, where
 * downloads are cached, and how the directory executor stages and applies an archive. Services
 * keep a Snapshot, so later changes to the caller's object do not reach them. The defaults pass
 * DirectoryUpdateExecutor's own checks and match UpdateFileDownloader's defaults.
 */
namespace Dalvotec;

/// <summary>Runtime options for checking, downloading and installing updates.</summary>
public sealed class UpdateOptions
{
    /// <summary>Metadata endpoint used when AddDalvotec is called without a URL.</summary>
    public Uri? UpdateUrl { get; set; }

    /// <summary>Application id sent to the metadata service; defaults to the entry assembly name.</summary>
    public string? AppId { get; set; }

    /// <summary>Release channel sent to the metadata service.</summary>
    public string Channel { get; set; } = "stable";

    /// <summary>Installation directory; defaults to the running application's directory.</summary>
    public string? TargetDirectory { get; set; }

    /// <summary>Signed native helper; defaults to the one beside this assembly.</summary>
    public string? HelperPath { get; set; }

    /// <summary>Relative paths in the installation that an update keeps.</summary>
    public IList<string> PreservePaths { get; set; } = [];

    /// <summary>Relative path of the program to start after the update.</summary>
    public string? RestartEntryPoint { get; set; }

    /// <summary>Arguments for the restarted program.</summary>
    public IList<string> RestartArguments { get; set; } = [];

    /// <summary>Largest total size of the extracted archive.</summary>
    public long MaxExpandedBytes { get; set; } = 16L * 1024 * 1024 * 1024;

    /// <summary>Largest number of archive entries, between 1 and 100000.</summary>
    public int MaxArchiveEntries { get; set; } = 100000;

    /// <summary>How long the helper waits for the application to exit, at most five minutes.</summary>
    public TimeSpan ParentExitTimeout { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>Download cache directory; defaults to a per-installation user cache.</summary>
    public string? DownloadDirectory { get; set; }

    /// <summary>Largest update file that is downloaded.</summary>
    public long MaxDownloadBytes { get; set; } = 4L * 1024 * 1024 * 1024;

    /// <summary>Largest total size of the download cache.</summary>
    public long MaxCacheBytes { get; set; } = 4L * 1024 * 1024 * 1024;

    /// <summary>How long an unused download stays cached.</summary>
    public TimeSpan CacheRetention { get; set; } = TimeSpan.FromDays(7);

    /// <summary>Returns an independent copy of these options.</summary>
    public UpdateOptions Snapshot()
    {
        var copy = (UpdateOptions)MemberwiseClone();
        // The lists are the only mutable members, so they are copied too.
        copy.PreservePaths = [.. PreservePaths];
        copy.RestartArguments = [.. RestartArguments];
        return copy;
    }
}
