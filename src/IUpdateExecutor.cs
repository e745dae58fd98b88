/*
 * An executor turns a verified file into a handoff, which the caller then commits, with or without
 * a restart, or cancels.
 */
namespace Dalvotec;
public interface IUpdateExecutor
{
    Task<IUpdateHandoff> PrepareAsync(VerifiedUpdateFile verifiedFile, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default);
}
public interface IUpdateHandoff : IAsyncDisposable
{
    bool CanRestart { get; }
    Task<UpdateResult> CommitAsync(bool restart, CancellationToken cancellationToken = default);
    Task<UpdateResult> CancelAsync(CancellationToken cancellationToken = default);
}
