/*
 * Entry point for the whole update flow: checking for releases, paging history from an offset,
 * reading or clearing the download cache, and turning a candidate into a handoff.
 */
namespace Dalvotec;
public interface IUpdateManager:IDisposable
{
    string CurrentVersion{get;}
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken=default);
    Task<UpdateHistory> GetHistoryAsync(int offset=0,CancellationToken cancellationToken=default);
    Task<DownloadCacheInfo> GetDownloadCacheInfoAsync(CancellationToken cancellationToken=default);
    Task<DownloadCacheClearResult> ClearDownloadCacheAsync(CancellationToken cancellationToken=default);
    Task<IUpdateHandoff> DownloadAndPrepareAsync(UpdateCandidate candidate,IProgress<UpdateProgress>? progress=null,CancellationToken cancellationToken=default);
}
