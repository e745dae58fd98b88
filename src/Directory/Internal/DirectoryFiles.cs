/*
 * Manages an update work folder: it takes or reclaims ownership through a one-byte owner.lock
 * marker, reads and writes JSON records capped at 64 KiB, and turns the result record into a
 * status and phase. Own writes the marker byte 1, and Reclaim later accepts the lock only if that
 * exact byte is there. DeletePreparedAsync clears the folder, retrying on Windows for a short
 * time. RejectLink, Canonical and OperationPath keep link checks and path rules in one place for
 * the rest of the update code.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Dalvotec.Directory.Internal;

internal static class DirectoryFiles
{
    internal static string HelperName => OperatingSystem.IsWindows()
        ? "Dalvotec.Directory.Helper.exe"
        : "Dalvotec.Directory.Helper";

    /// <summary>
    /// Path comparisons ignore case on Windows and are exact elsewhere.
    /// </summary>
    internal static StringComparison Comparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>
    /// The lock stream goes back to the caller open, holding the marker byte 1 that Reclaim checks.
    /// If the write or flush fails, the stream is disposed before the rethrow so no lock handle is
    /// left behind.
    /// </summary>
    internal static FileStream Own(string directory)
    {
        FileStream stream = DirectoryNative.Lock(Path.Combine(directory, "owner.lock"), true,
            "The installation or update state is in use by another process.", false);
        try
        {
            stream.WriteByte(1);
            stream.Flush(true);
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reopens an existing owner lock after refusing a linked folder. An empty file, a longer file
    /// or a first byte other than 1 throws, so only a lock written by Own is accepted.
    /// </summary>
    internal static FileStream Reclaim(string directory)
    {
        RejectLink(directory);
        FileStream stream = DirectoryNative.Lock(Path.Combine(directory, "owner.lock"), true,
            "The installation or update state is in use by another process.", true);
        try
        {
            if (stream.Length != 1 || stream.ReadByte() != 1)
                throw new InvalidDataException("Unrecognized update directory owner.");
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens the file read-only and still allows readers and deleters. It accepts 1 to 65536 bytes,
    /// so a 0-byte or 65537-byte file throws before anything is read. A JSON literal null also
    /// throws, so callers never get null.
    /// </summary>
    internal static T ReadJson<T>(string path, JsonTypeInfo<T> type)
    {
        RejectLink(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        long length = stream.Length;
        if (length <= 0 || length > 64 * 1024)
            throw new InvalidDataException("Local update JSON is empty or too large.");
        // The cap check above keeps this checked cast from overflowing.
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return JsonSerializer.Deserialize(bytes, type) ?? throw new InvalidDataException("Local update JSON is empty.");
    }

    internal static void WritePlan(string path, DirectoryPlan plan)
    {
        // Serializing before opening means an oversized plan throws without leaving a file behind.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(plan, DirectoryJsonContext.Default.DirectoryPlan);
        if (json.Length > 64 * 1024)
            throw new InvalidDataException("Update plan is too large.");
        using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(json);
        stream.Flush(true);
    }

    internal static UpdateResult ReadResult(string work) => ReadResult(work,
        ReadJson(Path.Combine(work, "result.json"), DirectoryJsonContext.Default.DirectoryOutcome));

    internal static UpdateResult ReadResult(string work, DirectoryOutcome outcome)
    {
        // Only schema 2 is accepted, and its operation id must equal the work folder's last
        // segment.
        if (outcome.SchemaVersion != DirectoryProtocol.SchemaVersion ||
            outcome.OperationId != Path.GetFileName(work)) throw new InvalidDataException(
                "Update result does not belong to this operation.");
        // The guarded "unchanged" arm has to come before the plain one, so an unchanged result
        // with an error becomes Failed.
        UpdateResultStatus status = outcome.Installation switch
        {
            "installed" => UpdateResultStatus.Completed,
            "busy" => UpdateResultStatus.Busy,
            "unchanged" when outcome.Error is not null => UpdateResultStatus.Failed,
            "unchanged" => UpdateResultStatus.Unchanged,
            "restored" => UpdateResultStatus.Restored,
            "recoveryRequired" => UpdateResultStatus.NeedsRecovery,
            _ => throw new InvalidDataException("Unknown installation result."),
        };
        // Restored and NeedsRecovery map to Restoring, Completed maps to Completed, and Busy,
        // Failed and Unchanged map to Applying.
        UpdatePhase phase = status is UpdateResultStatus.Restored or UpdateResultStatus.NeedsRecovery
            ? UpdatePhase.Restoring : status is UpdateResultStatus.Completed
                ? UpdatePhase.Completed : UpdatePhase.Applying;
        // The restart value is checked but left out of the result, so an unknown value still
        // rejects the record.
        if (outcome.Restart is not ("notRequested" or "requested" or "started" or "failed"))
            throw new InvalidDataException("Unknown restart result.");
        return new(status, phase, outcome.Error);
    }

    /// <summary>
    /// A missing folder counts as success. Cleanup failures are reported, not thrown, so callers
    /// never see them.
    /// </summary>
    internal static async Task DeletePreparedAsync(string work, bool operation = true)
    {
        long started = Stopwatch.GetTimestamp();
        while (true)
        {
            try
            {
                RejectLink(work);
                if (System.IO.Directory.Exists(work))
                {
                    // For an operation folder the loop skips both lock files. They are removed
                    // after every other entry, then the folder itself, which non-recursive Delete
                    // needs to be empty.
                    if (operation)
                    {
                        foreach (string child in System.IO.Directory.EnumerateFileSystemEntries(work))
                        {
                            string name = Path.GetFileName(child);
                            if (name is "owner.lock" or "operation.lock") continue;
                            MakeRemovable(child);
                            if ((File.GetAttributes(child) & FileAttributes.Directory) != 0)
                                System.IO.Directory.Delete(child, true);
                            else File.Delete(child);
                        }
                        File.Delete(Path.Combine(work, "operation.lock"));
                        File.Delete(Path.Combine(work, "owner.lock"));
                        System.IO.Directory.Delete(work);
                    }
                    else
                    {
                        MakeRemovable(work);
                        System.IO.Directory.Delete(work, true);
                    }
                }
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (OperatingSystem.IsWindows())
                {
                    // On Windows the low 16 bits of HResult are matched against three native
                    // codes. Those errors retry every 50 ms until 2 seconds have passed since the
                    // first try, about 40 attempts, and each attempt starts the deletion over. Any
                    // other error, or any error on other platforms, is reported once.
                    int native = ex.HResult & 0xFFFF;
                    if ((native is 5 or 32 or 33) &&
                        Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(2))
                    {
                        await Task.Delay(50).ConfigureAwait(false);
                        continue;
                    }
                }
                UpdateFile.ReportCleanupFailure(work, ex);
                return;
            }
        }
    }

    /// <summary>
    /// Clears ReadOnly on Windows, or adds owner read, write and execute to folders elsewhere,
    /// recursing into children. It stops at reparse points, so it never descends through a link.
    /// </summary>
    private static void MakeRemovable(string path)
    {
        FileAttributes attr = File.GetAttributes(path);
        if ((attr & FileAttributes.ReparsePoint) != 0) return;
        if (OperatingSystem.IsWindows())
            File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
        else if ((attr & FileAttributes.Directory) != 0)
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) |
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if ((attr & FileAttributes.Directory) != 0)
            foreach (string child in System.IO.Directory.EnumerateFileSystemEntries(path)) MakeRemovable(child);
    }

    /// <summary>
    /// On macOS the work folder is a hidden sibling, so /Apps/Foo.app gives
    /// /Apps/.Foo.app.dalvotec-update. Elsewhere it is a .dalvotec folder inside the target.
    /// </summary>
    internal static string WorkingDirectory(string target) => OperatingSystem.IsMacOS()
        ? Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) +
            ".dalvotec-update") : Path.Combine(target, ".dalvotec");

    /// <summary>
    /// Only the final path component is checked. A path that does not exist passes silently.
    /// </summary>
    internal static void RejectLink(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Installation roots and transaction records must not be links.");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// Walks the path from its root one segment at a time. Each link is replaced by its resolved
    /// target, which is itself canonicalized, so if /a links to /b then /a/c becomes /b/c. Segments
    /// that do not exist are appended unchanged.
    /// </summary>
    internal static string Canonical(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full)!, current = root;
        foreach (string segment in full[root.Length..].Split(Path.DirectorySeparatorChar,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            FileSystemInfo info = System.IO.Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (info.LinkTarget is not null) current = Canonical(info.ResolveLinkTarget(true)!.FullName);
        }
        return Path.TrimEndingDirectorySeparator(current);
    }

    internal static void CreatePrivateDirectory(string path)
    {
        RejectLink(path);
        // Outside Windows the folder is created with owner-only read, write and execute.
        if (OperatingSystem.IsWindows()) System.IO.Directory.CreateDirectory(path);
        else System.IO.Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    internal static string OperationPath(string state, string id)
    {
        // The id must be 32 hex digits without hyphens and all lowercase, so an uppercase id is
        // rejected.
        if (!Guid.TryParseExact(id, "N", out _) || id != id.ToLowerInvariant())
            throw new InvalidDataException("Invalid update operation identifier.");
        RejectLink(state);
        string path = Path.Combine(state, id);
        RejectLink(path);
        return path;
    }
}
