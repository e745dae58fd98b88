/*
 * Immutable records for an update plan: the package with its size, hash and extraction limits, the
 * parent process identity, a wait timeout and the restart command.
 */
namespace Dalvotec.Directory.Internal;

internal sealed record DirectoryPackage(
    string Path,
    long Size,
    string Sha256,
    string Format,
    long MaxExpandedBytes,
    int MaxEntries);

/// <summary>
/// Pid plus start token, as CurrentProcess produces.
/// </summary>
internal sealed record DirectoryParent(uint Pid, ulong StartToken);

internal sealed record DirectoryRestart(string EntryPoint, string[] Arguments);

internal sealed record DirectoryPlan(
    int SchemaVersion,
    string OperationId,
    string InstallDirectory,
    string TargetVersion,
    DirectoryPackage Package,
    DirectoryParent ParentProcess,
    int WaitTimeoutSeconds,
    DirectoryRestart Restart,
    string[] PreservePaths);
