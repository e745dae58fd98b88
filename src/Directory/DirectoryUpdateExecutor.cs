/*
 * Prepares a verified update archive for a native helper and recovers any interrupted update
 * first. Options are checked and resolved lazily into a Configuration, so invalid options surface
 * on first use of Options, not in the constructor. PrepareAsync recovers any journaled
 * transaction, clears finished operation directories, stages and hashes the helper, and checks the
 * archive's length and SHA-256. It then writes plan.json and runs the helper's prepare step,
 * returning a handoff that owns the operation directory. The install lock, the current.json
 * journal and the per-operation directories under WorkingDirectory are the state shared between
 * preparation, recovery, cleanup and application start.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Dalvotec.Directory.Internal;

namespace Dalvotec.Directory
{
    /// <summary>
    /// Installs an opaque platform update by staging the complete file set for a
    /// native helper.
    /// </summary>
    public sealed class DirectoryUpdateExecutor : IUpdateExecutor
    {
        /// <summary>
        /// Resolved on first access with the default Lazy mode, so a validation exception thrown by
        /// ResolveConfiguration is cached and rethrown on every later access.
        /// </summary>
        private readonly Lazy<Configuration> _configuration;
        /// <summary>
        /// Recorded eagerly because AcquireCurrentApplicationLock must know whether a target was
        /// given without forcing resolution when none was.
        /// </summary>
        private readonly bool _hasExplicitTarget;

        private Configuration Options => _configuration.Value;

        /// <summary>
        /// Creates a transactional file-set executor. The target defaults to the
        /// application containing this assembly.
        /// </summary>
        public DirectoryUpdateExecutor(UpdateOptions? options = null)
        {
            // Only the snapshot is captured by the lazy factory, so validation runs against the
            // settings as they were at construction.
            var settings = (options ?? new()).Snapshot();
            _hasExplicitTarget = settings.TargetDirectory is not null;
            _configuration = new(() => ResolveConfiguration(settings));
        }

        private static Configuration ResolveConfiguration(UpdateOptions options)
        {
            // Entry limits must lie in 1..100000 and the expanded size must be positive; for
            // example, MaxArchiveEntries = 0 or MaxExpandedBytes = 0 fails here.
            if (options.MaxArchiveEntries is < 1 or > 100000 ||
                options.MaxExpandedBytes <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(options), "Invalid archive resource limits.");
            // The timeout is later rounded up to whole seconds for the plan, and the five-minute
            // cap keeps that value well inside int range.
            if (options.ParentExitTimeout <= TimeSpan.Zero ||
                options.ParentExitTimeout > TimeSpan.FromMinutes(5))
                throw new ArgumentOutOfRangeException(
                    nameof(options), "Parent exit timeout must be between zero " +
                    "and five minutes.");

            // Without an explicit target, the running application's directory is used; only the
            // macOS lookup can return null, when no enclosing .app bundle exists.
            var targetValue = options.TargetDirectory ??
                FindApplicationDirectory()
                ?? throw new InvalidOperationException(
                    "Specify the complete macOS app bundle.");
            var target = NormalizeInstallationDirectory(targetValue);
            // The working directory is derived from the normalized target, and a link there is
            // refused before any state is read from it.
            var work = DirectoryFiles.WorkingDirectory(target);
            DirectoryFiles.RejectLink(work);
            var helperValue = options.HelperPath;
            var helper = helperValue is null ? null : Path.GetFullPath(helperValue);
            // Off Windows, a missing helper path falls back to the helper file beside the running
            // assembly; on Windows it stays null and is passed as such to staging.
            if (helper is null && !OperatingSystem.IsWindows())
                helper = Path.Combine(AppContext.BaseDirectory,
                    DirectoryFiles.HelperName);
            // Each preserve path must be relative, use '/' separators and contain no empty, "." or
            // ".." segments; "logs/" becomes "logs", while "a//b", "../x" and "C:/x" are rejected.
            var preserve = options.PreservePaths.Select(path =>
            {
                if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) ||
                    path.IndexOfAny(['\\', ':', '\0', '*', '?']) >= 0 ||
                    path.TrimEnd('/').Split('/').Any(p =>
                        p.Length == 0 || p is "." or ".."))
                    throw new ArgumentException("Preserve paths must be relative " +
                        "paths without wildcards.", nameof(options));
                return path.TrimEnd('/');
            }).ToArray();
            if (OperatingSystem.IsMacOS() && preserve.Length > 0)
                throw new ArgumentException("Preserve paths cannot be used inside " +
                    "a macOS app bundle.", nameof(options));
            DirectoryRestart? restart = null;
            // An explicit entry point wins; otherwise one is inferred from the current process
            // path, which is resolved, against the canonical target; null means no restart.
            var entry = options.RestartEntryPoint ??
                InferRestartEntryPoint(target);
            if (entry is not null)
            {
                // Unlike preserve paths, trailing slashes are not trimmed here, so "bin/" fails
                // because its last segment is empty.
                if (string.IsNullOrWhiteSpace(entry) || Path.IsPathRooted(entry) ||
                    entry.IndexOfAny(['\\', ':', '\0']) >= 0 ||
                    entry.Split('/').Any(p => p.Length == 0 || p is "." or ".."))
                    throw new ArgumentException("Restart entry point must be a " +
                        "relative archive path.", nameof(options));
                var arguments = options.RestartArguments.ToArray();
                if (arguments.Any(s => s is null || s.Contains('\0')))
                    throw new ArgumentException("Invalid restart argument.",
                        nameof(options));
                restart = new(entry, arguments);
            }
            // The returned TargetDirectory is the normalized form that ReadJournal and the payload
            // containment check compare against.
            return new(target, work, helper, restart, preserve,
                options.MaxExpandedBytes, options.MaxArchiveEntries,
                options.ParentExitTimeout);
        }

        public IDisposable? AcquireCurrentApplicationLock()
        {
            // Off macOS this is always the base directory, so the early null return is reached
            // only on macOS outside an app bundle.
            var current = FindApplicationDirectory();
            if (current is null && !_hasExplicitTarget)
                return null;
            // With an explicit target, the lock is granted only if that target equals the
            // normalized running installation under the platform comparison.
            if (current is null ||
                (_hasExplicitTarget && !string.Equals(
                    Options.TargetDirectory,
                    NormalizeInstallationDirectory(current), DirectoryFiles.Comparison)))
                throw new ArgumentException("The update target must be the " +
                    "current application installation.", nameof(Options.TargetDirectory));
            return AcquireApplicationLock();
        }

        public async Task<IUpdateHandoff> PrepareAsync(VerifiedUpdateFile verifiedFile,
            IProgress<UpdateProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(verifiedFile);
            cancellationToken.ThrowIfCancellationRequested();
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux() &&
                !OperatingSystem.IsMacOS())
                throw new PlatformNotSupportedException(
                    "Directory updates support Windows, Linux and macOS.");
            // Links are refused before recovery, and again afterwards, because recovery may
            // replace the installation directory.
            DirectoryFiles.RejectLink(Options.TargetDirectory);
            DirectoryFiles.RejectLink(Options.WorkingDirectory);
            await RecoverPendingAsync(cancellationToken).ConfigureAwait(false);
            DirectoryFiles.RejectLink(Options.TargetDirectory);
            // After recovery, a missing installation or a still-present journal means the
            // transaction did not settle, and preparation stops.
            if (!System.IO.Directory.Exists(Options.TargetDirectory))
                throw new DirectoryNotFoundException("The installation is missing; " +
                    "recover the pending transaction first.");
            if (ReadJournal() is not null)
                throw new InvalidOperationException("An unfinished directory " +
                    "transaction must be recovered before preparing another update.");
            // Finished operations are cleared before a new one is created; interrupted ones are
            // left for recovery.
            await CleanupCompletedOperationsAsync().ConfigureAwait(false);
            DirectoryFiles.CreatePrivateDirectory(Options.WorkingDirectory);
            // The id is 32 lowercase hex digits, the only directory-name form that
            // CleanupCompletedOperationsAsync will consider.
            var id = Guid.NewGuid().ToString("N");
            var work = DirectoryFiles.OperationPath(Options.WorkingDirectory, id);
            DirectoryFiles.CreatePrivateDirectory(work);
            // The owner stays with this method until the handoff is returned; on failure the catch
            // block disposes it.
            var owner = DirectoryFiles.Own(work);
            UpdateFile? snapshot = null;
            try
            {
                var helper = Path.Combine(work, DirectoryFiles.HelperName);
                // The staged helper's hash is written to disk so that RecoverPendingAsync can
                // verify the same binary in a later process.
                var helperHash = await DirectoryHelper.StageAsync(Options.HelperPath,
                    helper, cancellationToken).ConfigureAwait(false);
                await File.WriteAllTextAsync(Path.Combine(work, "helper.sha256"),
                    helperHash, cancellationToken).ConfigureAwait(false);
                progress?.Report(new(UpdateProgressStage.Preparing, 0, null));
                // The snapshot may be the same object as verifiedFile.File; the finally block
                // releases it only when it is a distinct one.
                snapshot = await verifiedFile.File.StableAsync(cancellationToken).ConfigureAwait(false);
                var payload = snapshot.FilePath;
                var copied = false;
                // An archive that lives inside the installation is copied into the
                // operation directory before the installation is replaced.
                if (DirectoryFiles.Canonical(payload)
                    .StartsWith(Options.TargetDirectory +
                        Path.DirectorySeparatorChar, DirectoryFiles.Comparison))
                {
                    payload = Path.Combine(work, "payload");
                    await using (var input = File.OpenRead(snapshot.FilePath))
                    await using (var output = new FileStream(payload, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                        await input.CopyToAsync(output, cancellationToken)
                            .ConfigureAwait(false);
                    copied = true;
                }
                // An empty snapshot or one whose length differs from the verified length is
                // refused; for example, 0 bytes, or 1000 against 1024, both throw.
                var bytes = snapshot.Length;
                if (bytes <= 0 || bytes != verifiedFile.Length)
                    throw new InvalidDataException(
                        "The verified archive length changed.");
                // A hash is computed from the payload only when none was supplied;
                // Convert.ToHexString produces uppercase hex.
                var sha = verifiedFile.Sha256;
                if (sha is null)
                {
                    await using var stream = File.OpenRead(payload);
                    sha = Convert.ToHexString(await System.Security.Cryptography
                        .SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
                }
                // The protocol schema version is the only one ReadJournal accepts; a 1.2-second
                // timeout becomes 2 seconds.
                var plan = new DirectoryPlan(DirectoryProtocol.SchemaVersion, id,
                    Options.TargetDirectory,
                    verifiedFile.Candidate.Version, new(payload, bytes, sha,
                        ReadArchiveFormat(payload), Options.MaxExpandedBytes,
                        Options.MaxArchiveEntries),
                    DirectoryNative.CurrentProcess(), checked((int)Math.Ceiling(
                        Options.ParentExitTimeout.TotalSeconds)),
                    Options.Restart, Options.PreservePaths);
                DirectoryFiles.WritePlan(Path.Combine(work, "plan.json"), plan);
                // The helper is checked against its recorded hash again immediately before it is
                // executed.
                await DirectoryHelper.VerifyAsync(helper, helperHash,
                    cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                var start = DirectoryUpdateHandoff.StartInfo(helper, work,
                    "prepare", "--plan", Path.Combine(work, "plan.json"));
                start.RedirectStandardError = true;
                using var process = Process.Start(start)
                    ?? throw new IOException("The native preparation helper " +
                        "could not start.");
                // Standard error is read concurrently with waiting, so a helper writing a lot of
                // output cannot block on a full pipe.
                var errors = process.StandardError.ReadToEndAsync();
                try { await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    // On cancellation the helper is killed and awaited, and its error stream
                    // drained, before the cancellation is rethrown.
                    if (!process.HasExited) process.Kill();
                    await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                    await errors.ConfigureAwait(false);
                    throw;
                }
                var error = await errors.ConfigureAwait(false);
                if (process.ExitCode != 0)
                    throw new InvalidDataException("Archive preparation failed: " +
                        error.Trim());
                cancellationToken.ThrowIfCancellationRequested();
                // A copied payload is removed after a successful preparation; a failure to delete
                // it is reported rather than thrown.
                if (copied)
                { try { File.Delete(payload); }
                    catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException)
                    { UpdateFile.ReportCleanupFailure(payload, cleanupError); } }
                return new DirectoryUpdateHandoff(work, helperHash,
                    Options.Restart is not null, owner);
            }
            catch
            {
                // Any failure deletes the whole operation directory, and the owner is disposed
                // even if that deletion throws.
                try { await DirectoryFiles.DeletePreparedAsync(work, true).ConfigureAwait(false); }
                finally { owner.Dispose(); }
                throw;
            }
            finally { if (!ReferenceEquals(snapshot, verifiedFile.File)) snapshot?.ReleaseAfterPreparation(); }
        }

        public IDisposable AcquireApplicationLock()
        {
            DirectoryFiles.RejectLink(Options.TargetDirectory);
            // On macOS a missing bundle does not stop locking; elsewhere the installation
            // directory must exist.
            if (!OperatingSystem.IsMacOS() &&
                !System.IO.Directory.Exists(Options.TargetDirectory))
                throw new DirectoryNotFoundException(
                    "The installation directory is missing.");
            DirectoryFiles.CreatePrivateDirectory(Options.WorkingDirectory);
            // The lock file sits in the working directory, so it is shared by every executor with
            // the same target.
            var lockHandle = DirectoryNative.Lock(
                Path.Combine(Options.WorkingDirectory, "install.lock"), false,
                "The installation or update state is in use by another process.",
                false);
            try
            {
                // A journal in any phase other than committed or rolledBack releases the lock and
                // blocks starting the application.
                var journal = ReadJournal();
                if (journal is not null &&
                    journal.Phase is not ("committed" or "rolledBack"))
                    throw new InvalidOperationException("Recover the unfinished " +
                        "directory update before starting the application.");
                return lockHandle;
            }
            catch { lockHandle.Dispose(); throw; }
        }

        // Interrupted operations remain for transactional recovery.
        private async Task CleanupCompletedOperationsAsync()
        {
            DirectoryFiles.RejectLink(Options.WorkingDirectory);
            if (!System.IO.Directory.Exists(Options.WorkingDirectory))
                return;
            // Directory names that are not 32 lowercase hex digits are skipped, so unrelated
            // folders are never deleted.
            foreach (var directory in System.IO.Directory.EnumerateDirectories(
                Options.WorkingDirectory))
            {
                var id = Path.GetFileName(directory);
                if (!Guid.TryParseExact(id, "N", out _) ||
                    id != id.ToLowerInvariant())
                    continue;
                try
                {
                    var work = DirectoryFiles.OperationPath(
                        Options.WorkingDirectory, id);
                    // Each operation is reclaimed and its operation.lock taken before inspection,
                    // and both are released when the iteration ends.
                    using var visited = DirectoryFiles.Reclaim(work);
                    using var lockHandle = DirectoryNative.Lock(Path.Combine(
                        work, "operation.lock"), true,
                        "The installation or update state is in use by another process.",
                        false);
                    DirectoryFiles.RejectLink(Path.Combine(work, "backup"));
                    // The journaled operation and any operation holding a backup directory are
                    // left for recovery.
                    if (ReadJournal()?.Plan.OperationId == id ||
                        Path.Exists(Path.Combine(work, "backup")))
                        continue;
                    if (File.Exists(Path.Combine(work, "result.json")))
                    {
                        var outcome = DirectoryFiles.ReadJson<DirectoryOutcome>(
                            Path.Combine(work, "result.json"),
                            DirectoryJsonContext.Default.DirectoryOutcome);
                        var result = DirectoryFiles.ReadResult(work, outcome);
                        // An outcome that still needs recovery keeps all of its files.
                        if (result.Status == UpdateResultStatus.NeedsRecovery)
                            continue;
                        // Only Completed or Unchanged with no failed or requested restart, no
                        // error and a non-null empty warnings array counts as clean; null warnings
                        // are not clean.
                        if (!(result.Status is UpdateResultStatus.Completed or
                            UpdateResultStatus.Unchanged &&
                            outcome.Restart is not "failed" and not "requested" &&
                            outcome.Error is null && outcome.Warnings?.Length == 0))
                        {
                            // For an outcome that is not clean, only transient files and the
                            // staged tree are removed, so result.json and the directory stay for
                            // inspection.
                            foreach (var name in new[]
                            {
                                "payload", DirectoryFiles.HelperName,
                                DirectoryFiles.HelperName + ".sig", "helper.sha256",
                                "prepared.json", "plan.json", "files.json", "started.json"
                            }) File.Delete(Path.Combine(work, name));
                            await DirectoryFiles.DeletePreparedAsync(
                                Path.Combine(work, OperatingSystem.IsMacOS()
                                    ? "staged.app" : "staged"), false)
                                .ConfigureAwait(false);
                            continue;
                        }
                    }
                    else if (File.Exists(Path.Combine(work, "files.json")))
                        continue;
                    // Clean outcomes and operations that never recorded files lose their whole
                    // directory.
                    await DirectoryFiles.DeletePreparedAsync(work, true).ConfigureAwait(false);
                }
                catch (Exception error) when (error is IOException or
                    UnauthorizedAccessException or InvalidDataException or
                    JsonException) { }
            }
        }

        private async Task RecoverPendingAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var journal = ReadJournal();
            if (journal is null)
                return;
            // Recovery uses the helper staged by the journaled operation, verified against the
            // hash written when that operation was prepared.
            var work = DirectoryFiles.OperationPath(Options.WorkingDirectory,
                journal.Plan.OperationId);
            var helper = Path.Combine(work, DirectoryFiles.HelperName);
            DirectoryFiles.RejectLink(helper);
            DirectoryFiles.RejectLink(Path.Combine(work, "helper.sha256"));
            var recorded = await File.ReadAllTextAsync(Path.Combine(work, "helper.sha256"),
                cancellationToken).ConfigureAwait(false);
            await DirectoryHelper.VerifyAsync(helper, recorded, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            using var process = Process.Start(DirectoryUpdateHandoff.StartInfo(helper, work,
                "recover", "--install", Options.TargetDirectory))
                ?? throw new IOException("The native recovery process could not start.");
            // This wait takes no token, so once recovery has started it runs to completion
            // regardless of cancellation.
            await process.WaitForExitAsync().ConfigureAwait(false);
            // Exit codes outside 0..3, or a missing result.json, are treated as a failed recovery.
            if (process.ExitCode is < 0 or > 3 || !File.Exists(Path.Combine(work, "result.json")))
                throw new IOException($"Recovery exited with code {process.ExitCode}. " +
                    $"See {Path.Combine(work, "helper.log")}.");
            var result = DirectoryFiles.ReadResult(work);
            // Busy and NeedsRecovery always fail; Failed is accepted only when the journal read
            // before recovery was already rolledBack.
            if (result.Status is UpdateResultStatus.Busy or UpdateResultStatus.NeedsRecovery ||
                (result.Status == UpdateResultStatus.Failed && journal.Phase != "rolledBack"))
                throw new IOException("The installation still requires recovery. " +
                    $"See {Path.Combine(work, "helper.log")}.");
        }

        private static string ReadArchiveFormat(string payload)
        {
            using var input = File.OpenRead(payload);
            Span<byte> header = stackalloc byte[4];
            // ReadExactly throws for an archive shorter than four bytes, before any signature is
            // compared.
            input.ReadExactly(header);
            // The leading byte signatures decide between the two formats the plan accepts;
            // anything else is refused.
            if (header[0] == 0x1f && header[1] == 0x8b)
                return "tar.gz";
            if (header[0] == 0x50 && header[1] == 0x4b &&
                header[2] is 0x03 or 0x05 or 0x07 && header[3] is 0x04 or 0x06 or 0x08)
                return "zip";
            throw new InvalidDataException("The archive is neither ZIP nor gzip.");
        }

        // A present-but-unreadable journal at the exact current path is not
        // absent.
        private DirectoryJournal? ReadJournal()
        {
            // Only a missing file or directory maps to null; a journal that exists but cannot be
            // parsed throws.
            var path = Path.Combine(Options.WorkingDirectory, "current.json");
            DirectoryJournal journal;
            try { journal = DirectoryFiles.ReadJson<DirectoryJournal>(path,
                    DirectoryJsonContext.Default.DirectoryJournal); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            // A journal with another schema version, or for a different installation directory
            // after normalization, throws rather than being ignored.
            if (journal.SchemaVersion != DirectoryProtocol.SchemaVersion ||
                !string.Equals(Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(journal.Plan.InstallDirectory)), Options.TargetDirectory,
                    DirectoryFiles.Comparison))
                throw new InvalidDataException("The pending journal does not belong " +
                    "to this installation or protocol.");
            return journal;
        }

        private static string NormalizeInstallationDirectory(string target)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(target, nameof(UpdateOptions.TargetDirectory));
            // Trailing separators are removed, so "/opt/app/" becomes "/opt/app" before the link
            // check.
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
            DirectoryFiles.RejectLink(normalized);
            // Only the parent is canonicalized and the final name is appended unchanged; a
            // filesystem root has no parent and is rejected.
            var parent = DirectoryFiles.Canonical(Path.GetDirectoryName(normalized)
                ?? throw new ArgumentException("The update target cannot be a " +
                    "filesystem root.", nameof(UpdateOptions.TargetDirectory)));
            return Path.Combine(parent, Path.GetFileName(normalized));
        }

        private static string? FindApplicationDirectory()
        {
            // AppContext.BaseDirectory usually ends with a separator, which
            // NormalizeInstallationDirectory later removes.
            if (!OperatingSystem.IsMacOS())
                return AppContext.BaseDirectory;
            // On macOS the nearest ancestor whose name ends in ".app" is the installation, so the
            // whole bundle is replaced.
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null;
                directory = directory.Parent)
                if (directory.Name.EndsWith(".app", StringComparison.Ordinal))
                    return directory.FullName;
            return null;
        }

        // A native executable is a safe default.
        private static string? InferRestartEntryPoint(string target)
        {
            // A null process path, or the shared dotnet host, yields no inferred restart.
            var processPath = Environment.ProcessPath;
            // A framework-dependent dotnet host is not the application payload.
            if (processPath is null || string.Equals(Path.GetFileNameWithoutExtension(
                    processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
                return null;
            // For target "/opt/app" and process "/opt/app/bin/tool" this gives "bin/tool";
            // "/usr/bin/tool" gives "../../usr/bin/tool" and is refused.
            var relative = Path.GetRelativePath(target, processPath)
                .Replace(Path.DirectorySeparatorChar, '/');
            // A rooted result, as with a different Windows drive, or "." when the process path is
            // the target itself, also yields null.
            return Path.IsPathRooted(relative) || relative is "." or ".." ||
                relative.StartsWith("../", StringComparison.Ordinal)
                ? null : relative;
        }

        /// <summary>
        /// Holds the normalized target, the derived working directory, the resolved helper path and
        /// the validated restart and preserve settings for every member.
        /// </summary>
        private sealed record Configuration(string TargetDirectory,
            string WorkingDirectory, string? HelperPath, DirectoryRestart? Restart,
            string[] PreservePaths, long MaxExpandedBytes, int MaxArchiveEntries,
            TimeSpan ParentExitTimeout);
    }
}
