/*
 * STAND-IN for the signed native directory helper (Dalvotec.Directory.Helper), which is not
 * available here. It does the real work of the protocol that the library writes and reads, run
 * with the operation directory as working directory:
 *   prepare --plan <plan.json>              check and extract the package into staged/
 *   apply --plan <plan.json> [--no-restart] wait for the application, swap staged/ into place
 *   recover --install <directory>           settle a journaled swap that was interrupted
 * The installation's working directory (the operation directory's parent) holds install.lock and
 * the journal current.json. Exit codes: 0 installed, 1 unchanged, 2 restored, 3 recovery
 * required, 4 busy; prepare exits 0 or 1 with the reason on stderr.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Dalvotec.Directory.Internal;

// Runs one of three verbs with the current directory as the operation directory, whose parent
// holds current.json and install.lock, and logs any exception before exiting 1. Prepare checks the
// package size and SHA-256 against the plan, then extracts the package into staged/. Apply waits
// for the parent process to exit, then moves the old tree into backup/ and the staged tree into
// place, writing the phase to the journal before each step. Settle puts the backup back when a
// swap fails, and Recover does the same for an interrupted swap. Finish writes result.json through
// a temporary file and turns the installation state into the exit code.
var operation = Directory.GetCurrentDirectory();
var work = Path.GetDirectoryName(operation)!;
var journalPath = Path.Combine(work, "current.json");
using var log = new StreamWriter(new FileStream("helper.log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
log.WriteLine($"{DateTimeOffset.UtcNow:O} {string.Join(' ', args)}");
try
{
    return args switch
    {
        ["prepare", "--plan", var plan] => Prepare(ReadPlan(plan)),
        ["apply", "--plan", var plan, .. var rest] => Apply(File.ReadAllBytes(plan), !rest.Contains("--no-restart")),
        ["recover", "--install", _] => Recover(),
        _ => throw new ArgumentException("Usage: prepare --plan <file> | apply --plan <file> [--no-restart] | recover --install <directory>"),
    };
}
catch (Exception error)
{
    log.WriteLine(error);
    Console.Error.WriteLine(error.Message);
    return 1;
}

DirectoryPlan ReadPlan(string path) => Parse(File.ReadAllBytes(path));

DirectoryPlan Parse(byte[] json)
{
    var plan = JsonSerializer.Deserialize(json, DirectoryJsonContext.Default.DirectoryPlan)
        ?? throw new InvalidDataException("The plan is empty.");
    if (plan.SchemaVersion != DirectoryProtocol.SchemaVersion || plan.OperationId != Path.GetFileName(operation))
        throw new InvalidDataException("The plan does not belong to this operation.");
    return plan;
}

int Prepare(DirectoryPlan plan)
{
    var package = plan.Package;
    if (new FileInfo(package.Path).Length != package.Size)
        throw new InvalidDataException("The package size does not match the plan.");
    using (var input = File.OpenRead(package.Path))
        if (!Convert.ToHexString(SHA256.HashData(input)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The package SHA-256 does not match the plan.");
    var staged = Path.GetFullPath("staged");
    if (Directory.Exists(staged)) Directory.Delete(staged, true);
    Directory.CreateDirectory(staged);
    var files = new List<string>();
    long expanded = 0;
    var entries = 0;

    void Extract(string name, bool directory, Stream? data, UnixFileMode mode)
    {
        if (++entries > package.MaxEntries) throw new InvalidDataException("The package has too many entries.");
        var target = Path.GetFullPath(Path.Combine(staged, name));
        if (target != staged && !target.StartsWith(staged + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("A package entry escapes the staging directory: " + name);
        if (directory)
        {
            Directory.CreateDirectory(target);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
        {
            var buffer = new byte[81920];
            int count;
            while ((count = data!.Read(buffer)) > 0)
            {
                // Counted as written, so a size the archive misstates cannot pass the limit.
                if ((expanded += count) > package.MaxExpandedBytes)
                    throw new InvalidDataException("The package expands beyond the allowed size.");
                output.Write(buffer, 0, count);
            }
        }
        if (mode != 0 && !OperatingSystem.IsWindows()) File.SetUnixFileMode(target, mode);
        files.Add(Path.GetRelativePath(staged, target).Replace('\\', '/'));
    }

    if (package.Format == "zip")
    {
        using var zip = ZipFile.OpenRead(package.Path);
        foreach (var entry in zip.Entries)
        {
            var directory = entry.FullName.EndsWith('/');
            using var data = directory ? null : entry.Open();
            Extract(entry.FullName, directory, data, (UnixFileMode)((entry.ExternalAttributes >> 16) & 0x1FF));
        }
    }
    else if (package.Format == "tar.gz")
    {
        using var tar = new TarReader(new GZipStream(File.OpenRead(package.Path), CompressionMode.Decompress));
        while (tar.GetNextEntry() is { } entry)
        {
            if (entry.EntryType is not (TarEntryType.Directory or TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                throw new InvalidDataException("Links and special files are not installed: " + entry.Name);
            Extract(entry.Name, entry.EntryType == TarEntryType.Directory, entry.DataStream ?? Stream.Null, entry.Mode);
        }
    }
    else throw new InvalidDataException("Unknown package format: " + package.Format);

    File.WriteAllText("files.json", JsonSerializer.Serialize(files));
    File.WriteAllText("prepared.json", JsonSerializer.Serialize(new { operationId = plan.OperationId, files = files.Count, expandedBytes = expanded }));
    return 0;
}

int Apply(byte[] planBytes, bool restartAsked)
{
    File.WriteAllText("started.json", JsonSerializer.Serialize(new { pid = Environment.ProcessId }));
    var plan = Parse(planBytes);
    var planSha = Convert.ToHexString(SHA256.HashData(planBytes));
    var restart = plan.Restart is not null && restartAsked ? "requested" : "notRequested";
    using var operationLock = new FileStream("operation.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    var deadline = DateTime.UtcNow.AddSeconds(plan.WaitTimeoutSeconds);
    while (ParentRuns(plan.ParentProcess))
    {
        if (DateTime.UtcNow > deadline)
            return Finish(plan, planSha, "unchanged", restart, "The application did not exit in time.");
        Thread.Sleep(50);
    }
    FileStream installLock;
    try { installLock = LockInstallation(); }
    catch (IOException) { return Finish(plan, planSha, "busy", restart, "The installation is in use."); }
    using (installLock)
    {
        var install = plan.InstallDirectory;
        var backup = Path.GetFullPath("backup");
        var staged = Path.GetFullPath("staged");
        string installation;
        string? error = null;
        try
        {
            // "applying": old entries are moving into backup/; "installing": all of them are
            // there and the staged tree is moving in. Recovery undoes each phase differently.
            Journal(planSha, "applying", plan);
            Directory.CreateDirectory(backup);
            foreach (var entry in Directory.EnumerateFileSystemEntries(install).ToArray())
                if (Path.GetFullPath(entry) != work) Move(entry, Path.Combine(backup, Path.GetFileName(entry)));
            Journal(planSha, "installing", plan);
            foreach (var entry in Directory.EnumerateFileSystemEntries(staged).ToArray())
                Move(entry, Path.Combine(install, Path.GetFileName(entry)));
            foreach (var keep in plan.PreservePaths)
            {
                var kept = Path.Combine(backup, keep);
                if (!Path.Exists(kept)) continue;
                var target = Path.Combine(install, keep);
                Delete(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Move(kept, target);
            }
            Journal(planSha, "committed", plan);
            Directory.Delete(backup, true);
            File.Delete(journalPath);
            installation = "installed";
        }
        catch (Exception failure)
        {
            log.WriteLine(failure);
            error = failure.Message;
            installation = Settle(planSha, plan);
        }
        if (restart == "requested" && installation is "installed" or "restored")
            restart = Restart(plan);
        return Finish(plan, planSha, installation, restart, error);
    }
}

int Recover()
{
    using var installLock = LockInstallation();
    var journal = JsonSerializer.Deserialize(File.ReadAllBytes(journalPath), DirectoryJsonContext.Default.DirectoryJournal)
        ?? throw new InvalidDataException("The journal is empty.");
    var plan = journal.Plan;
    if (plan.OperationId != Path.GetFileName(operation))
        throw new InvalidDataException("The journal belongs to another operation.");
    string installation;
    if (journal.Phase == "committed")
    {
        if (Directory.Exists("backup")) Directory.Delete("backup", true);
        File.Delete(journalPath);
        installation = "installed";
    }
    else installation = Settle(journal.PlanSha256, plan, journal.Phase);
    return Finish(plan, journal.PlanSha256, installation, "notRequested", null);
}

// Puts the backup back and ends the journal; a failure here leaves the journal for recovery.
string Settle(string planSha, DirectoryPlan plan, string? phase = null)
{
    try
    {
        phase ??= JsonSerializer.Deserialize(File.ReadAllBytes(journalPath), DirectoryJsonContext.Default.DirectoryJournal)!.Phase;
        var install = plan.InstallDirectory;
        var backup = Path.GetFullPath("backup");
        if (Directory.Exists(backup))
        {
            if (phase == "installing")
            {
                // The installation holds only new entries and preserved ones: keep the
                // preserved ones in the backup and drop the rest.
                foreach (var keep in plan.PreservePaths)
                {
                    var current = Path.Combine(install, keep);
                    var kept = Path.Combine(backup, keep);
                    if (!Path.Exists(current) || Path.Exists(kept)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
                    Move(current, kept);
                }
                foreach (var entry in Directory.EnumerateFileSystemEntries(install).ToArray())
                    if (Path.GetFullPath(entry) != work) Delete(entry);
            }
            foreach (var entry in Directory.EnumerateFileSystemEntries(backup).ToArray())
                Move(entry, Path.Combine(install, Path.GetFileName(entry)));
            Directory.Delete(backup);
        }
        Journal(planSha, "rolledBack", plan);
        File.Delete(journalPath);
        return "restored";
    }
    catch (Exception failure)
    {
        log.WriteLine(failure);
        return "recoveryRequired";
    }
}

string Restart(DirectoryPlan plan)
{
    try
    {
        var start = new ProcessStartInfo(Path.Combine(plan.InstallDirectory, plan.Restart.EntryPoint))
        {
            UseShellExecute = false,
            WorkingDirectory = plan.InstallDirectory,
        };
        foreach (var argument in plan.Restart.Arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        return process is null ? "failed" : "started";
    }
    catch (Exception failure)
    {
        log.WriteLine(failure);
        return "failed";
    }
}

int Finish(DirectoryPlan plan, string planSha, string installation, string restart, string? error)
{
    var outcome = new DirectoryOutcome(DirectoryProtocol.SchemaVersion, plan.OperationId, planSha, plan.TargetVersion, installation, restart, error!, []);
    File.WriteAllBytes("result.tmp", JsonSerializer.SerializeToUtf8Bytes(outcome, DirectoryJsonContext.Default.DirectoryOutcome));
    File.Move("result.tmp", "result.json", true);
    log.WriteLine($"{installation}, restart {restart}{(error is null ? "" : ": " + error)}");
    return installation switch { "installed" => 0, "unchanged" => 1, "restored" => 2, "recoveryRequired" => 3, _ => 4 };
}

void Journal(string planSha, string phase, DirectoryPlan plan)
{
    var temporary = journalPath + ".tmp";
    File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
        new DirectoryJournal(DirectoryProtocol.SchemaVersion, planSha, phase, plan), DirectoryJsonContext.Default.DirectoryJournal));
    File.Move(temporary, journalPath, true);
}

// FileShare.None takes an exclusive flock on Unix, the lock the library takes shared.
FileStream LockInstallation() =>
    new(Path.Combine(work, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

static bool ParentRuns(DirectoryParent parent)
{
    if (OperatingSystem.IsLinux())
    {
        string stat;
        try { stat = File.ReadAllText($"/proc/{parent.Pid}/stat"); }
        catch (IOException) { return false; }
        // The same fields DirectoryNative.CurrentProcess reads; a zombie has exited.
        var fields = stat[(stat.LastIndexOf(')') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fields[0] != "Z" && ulong.Parse(fields[19]) == parent.StartToken;
    }
    try
    {
        using var process = Process.GetProcessById((int)parent.Pid);
        return !process.HasExited;
    }
    catch (ArgumentException) { return false; }
}

static void Move(string from, string to)
{
    if (Directory.Exists(from)) Directory.Move(from, to);
    else File.Move(from, to);
}

static void Delete(string path)
{
    if (Directory.Exists(path)) Directory.Delete(path, true);
    else File.Delete(path);
}
