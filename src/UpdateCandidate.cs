/*
 * A release offered by an update checker: its version and the archive that carries it. The
 * downloader reads the artifact's address, advertised length and digest; the verifier and the
 * executor read the version and the digest.
 */
namespace Dalvotec;

/// <summary>A release that can be downloaded and installed.</summary>
/// <param name="Version">Version of the release.</param>
/// <param name="Artifact">The release archive, when the source names one.</param>
public sealed record UpdateCandidate(string Version, UpdateArtifact? Artifact);

/// <summary>The archive that carries a release.</summary>
/// <param name="DownloadUri">Absolute HTTP or HTTPS address of the archive.</param>
/// <param name="Length">Advertised length in bytes, when known.</param>
/// <param name="Sha256">Advertised SHA-256 digest, when known.</param>
public sealed record UpdateArtifact(Uri? DownloadUri, long? Length = null, string? Sha256 = null);
