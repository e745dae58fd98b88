/*
 * Pairs an update candidate with its prepared UpdateFile and an optional expected SHA-256, and
 * exposes the file's length directly. The constructor rejects a null candidate or file and
 * normalizes the checksum through Sha256Value.
 */
using Dalvotec.Internal;

namespace Dalvotec;

/// <summary>A prepared update file paired with checksum verification status.</summary>
public sealed class VerifiedUpdateFile
{
    /// <summary>Initializes a new prepared file.</summary>
    /// <param name="candidate">The update being applied.</param>
    /// <param name="file">The prepared file.</param>
    /// <param name="sha256">Normalized expected checksum, when provided.</param>
    public VerifiedUpdateFile(UpdateCandidate candidate, UpdateFile file, string? sha256 = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(file);
        Candidate = candidate;
        File = file;
        // A null checksum stays null, meaning none is expected; any other value is normalized
        // through Sha256Value before it is stored.
        Sha256 = sha256 is null ? null : Sha256Value.Normalize(sha256);
    }

    /// <summary>Gets the update being applied.</summary>
    public UpdateCandidate Candidate { get; }

    /// <summary>Gets the prepared local file.</summary>
    public UpdateFile File { get; }

    /// <summary>Gets the expected uppercase SHA-256 digest when configured.</summary>
    public string? Sha256 { get; }

    /// <summary>Gets the prepared file length in bytes.</summary>
    public long Length => File.Length;
}
