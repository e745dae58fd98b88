/*
 * Checks a downloaded file against what its candidate advertised: the length first, then the
 * SHA-256 digest, read in chunks so progress can be reported. Without an advertised digest the
 * file passes with no digest, and the executor hashes the payload itself.
 */
using System.Security.Cryptography;
using Dalvotec.Internal;

namespace Dalvotec;

/// <summary>Verifies update files by length and SHA-256.</summary>
public sealed class Sha256Verifier : IUpdateFileVerifier
{
    /// <inheritdoc />
    public async Task<VerifiedUpdateFile> VerifyAsync(UpdateCandidate candidate, UpdateFile file,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(file);
        var artifact = candidate.Artifact;
        if (artifact?.Length is { } length && length != file.Length)
            throw new UpdateFileIntegrityException("The update file length does not match the candidate.");
        if (artifact?.Sha256 is null)
            return new VerifiedUpdateFile(candidate, file);
        var expected = Sha256Value.Normalize(artifact.Sha256);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var input = new FileStream(file.FilePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            var buffer = new byte[64 * 1024];
            long completed = 0;
            int count;
            progress?.Report(new UpdateProgress(UpdateProgressStage.Verifying, 0, file.Length));
            while ((count = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, count);
                completed += count;
                progress?.Report(new UpdateProgress(UpdateProgressStage.Verifying, completed, file.Length));
            }
        }

        var actual = Convert.ToHexString(hash.GetHashAndReset());
        if (actual != expected)
            throw new UpdateFileIntegrityException("The update file SHA-256 does not match the candidate.");
        return new VerifiedUpdateFile(candidate, file, actual);
    }
}
