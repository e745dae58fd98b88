/*
 * Checks a candidate's update file and returns it as verified.
 */
namespace Dalvotec;
public interface IUpdateFileVerifier
{
    Task<VerifiedUpdateFile> VerifyAsync(UpdateCandidate candidate, UpdateFile file, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default);
}
