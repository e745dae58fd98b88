/*
 * Jobs that end in the installation directory: prepare, commit (through the example, which exits
 * so the helper can apply), cancel, recover, the application lock; then the rules they rest on.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Dalvotec.Directory;
using Dalvotec.Directory.Internal;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalvotec.Tests;

/// <summary>
/// Most tests take a fresh scratch folder, install folder and server from SetupAsync and own their
/// disposal. The example-process tests drive the same flow from outside.
/// </summary>
public sealed class DirectoryUpdateTests
{
    /// <summary>
    /// The release folder serves only 2.0.0. The install starts with app.txt "one" and
    /// data/user.txt "keep", which later tests compare against.
    /// </summary>
    private static async Task<(Scratch Scratch, Server Server, string Install)> SetupAsync(bool zip = true)
    {
        var scratch = new Scratch();
        var folder = scratch.Dir("releases");
        var archive = zip ? "app-2.zip" : "app-2.tar.gz";
        if (zip) Releases.Zip(Path.Combine(folder, archive), Releases.App("two"));
        else Releases.TarGz(Path.Combine(folder, archive), Releases.App("two"));
        Releases.List(folder, ("2.0.0", archive));
        var install = scratch.Dir("install");
        File.WriteAllText(Path.Combine(install, "app.txt"), "one");
        File.WriteAllText(Path.Combine(scratch.Dir("install", "data"), "user.txt"), "keep");
        return (scratch, await Server.StartAsync(folder), install);
    }

    /// <summary>
    /// The defaults preserve "data" and name restart.sh. Because change runs after them, one test
    /// can alter a single option on top.
    /// </summary>
    private static ServiceProvider Services(Scratch scratch, Server server, string install, Action<UpdateOptions>? change = null)
    {
        var options = new UpdateOptions
        {
            AppId = "Dalvotec.Example", TargetDirectory = install, DownloadDirectory = scratch.Path("downloads"),
            PreservePaths = ["data"], RestartEntryPoint = "restart.sh",
        };
        change?.Invoke(options);
        return new ServiceCollection().AddDalvotec(server.UpdateUrl, options).BuildServiceProvider();
    }

    /// <summary>
    /// The check runs as installed 1.0.0, so 2.0.0 is offered; the null-forgiving Update assumes
    /// that.
    /// </summary>
    private static async Task<IUpdateHandoff> PrepareAsync(ServiceProvider provider)
    {
        var manager = provider.GetRequiredService<IUpdateManager>();
        var update = (await provider.GetRequiredService<IUpdateChecker>().CheckAsync("1.0.0")).Update!;
        return await manager.DownloadAndPrepareAsync(update);
    }

    /// <summary>
    /// Each subfolder of .dalvotec is one operation. Files such as current.json are not counted,
    /// and a missing folder yields none.
    /// </summary>
    private static string[] Operations(string install) =>
        System.IO.Directory.Exists(Path.Combine(install, ".dalvotec"))
            ? System.IO.Directory.GetDirectories(Path.Combine(install, ".dalvotec")) : [];

    /// <summary>Runs the example's update verb, which prepares, commits and exits.</summary>
    private static async Task<string> RunExampleUpdateAsync(Scratch scratch, Server server, string install, params string[] flags)
    {
        // The example runs from the test output folder, with its settings passed in environment
        // variables that mirror Services.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "Dalvotec.Example.dll"), "update" }.Concat(flags))
            start.ArgumentList.Add(argument);
        start.Environment["DALVOTEC_URL"] = server.UpdateUrl.ToString();
        start.Environment["DALVOTEC_TARGET"] = install;
        start.Environment["DALVOTEC_VERSION"] = "1.0.0";
        start.Environment["DALVOTEC_RESTART"] = "restart.sh";
        start.Environment["DALVOTEC_PRESERVE"] = "data";
        start.Environment["DALVOTEC_DOWNLOADS"] = scratch.Path("downloads");
        using var process = Process.Start(start)!;
        // The first line is awaited before the rest is read. No output at all gives an empty
        // string.
        var output = await process.StandardOutput.ReadLineAsync() is { } first ? first + await process.StandardOutput.ReadToEndAsync() : "";
        await process.WaitForExitAsync();
        // The helper applies after the example has exited; wait for its result.
        for (var waited = 0; waited < 300 && !Operations(install).Any(path => File.Exists(Path.Combine(path, "result.json"))); waited++)
            await Task.Delay(100);
        return output;
    }

    [Fact]
    public async Task CommitZipWithRestart()
    {
        var (scratch, server, install) = await SetupAsync();
        using (scratch) await using (server)
        {
            var output = await RunExampleUpdateAsync(scratch, server, install);
            // The example only reports the handoff it started; the file checks below show what the
            // helper applied.
            Assert.Contains("Result: Started, phase WaitingForExit", output);
            Assert.Equal("two", File.ReadAllText(Path.Combine(install, "app.txt")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(install, "data", "user.txt")));
            // Waits up to 100 × 50 ms for restarted.txt, which the no-restart test expects to be
            // absent.
            for (var waited = 0; waited < 100 && !File.Exists(Path.Combine(install, "restarted.txt")); waited++) await Task.Delay(50);
            Assert.True(File.Exists(Path.Combine(install, "restarted.txt")));
            // The journal is gone once the apply has finished.
            Assert.False(File.Exists(Path.Combine(install, ".dalvotec", "current.json")));
        }
    }

    [Fact]
    public async Task CommitTarGzWithoutRestart()
    {
        var (scratch, server, install) = await SetupAsync(zip: false);
        using (scratch) await using (server)
        {
            await RunExampleUpdateAsync(scratch, server, install, "--no-restart");
            Assert.Equal("two", File.ReadAllText(Path.Combine(install, "app.txt")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(install, "data", "user.txt")));
            Assert.False(File.Exists(Path.Combine(install, "restarted.txt")));
        }
    }

    [Fact]
    public async Task PrepareStagesAndCancelRemovesIt()
    {
        var (scratch, server, install) = await SetupAsync();
        using (scratch) await using (server)
        using (var provider = Services(scratch, server, install))
        {
            // CanRestart is true here because Services names a restart entry point.
            var handoff = await PrepareAsync(provider);
            Assert.True(handoff.CanRestart);
            var operation = Assert.Single(Operations(install));
            // Preparation stages the new files under its operation folder and leaves the live
            // app.txt untouched.
            Assert.Equal("two", File.ReadAllText(Path.Combine(operation, "staged", "app.txt")));
            // Cancelling deletes the operation folder and leaves the installation as it was.
            Assert.Equal(UpdateResultStatus.Cancelled, (await handoff.CancelAsync()).Status);
            Assert.Empty(Operations(install));
            Assert.Equal("one", File.ReadAllText(Path.Combine(install, "app.txt")));
        }
    }

    [Fact]
    public async Task InterruptedApplyIsRecoveredAndBlocksTheApplicationUntilThen()
    {
        var (scratch, server, install) = await SetupAsync();
        using (scratch) await using (server)
        using (var provider = Services(scratch, server, install))
        {
            var handoff = await PrepareAsync(provider);
            var operation = Assert.Single(Operations(install));
            // What an apply that stopped half-way leaves: part of the installation moved to
            // backup/ and a journal in the "applying" phase.
            var plan = JsonSerializer.Deserialize(File.ReadAllBytes(Path.Combine(operation, "plan.json")),
                DirectoryJsonContext.Default.DirectoryPlan)!;
            System.IO.Directory.CreateDirectory(Path.Combine(operation, "backup"));
            File.Move(Path.Combine(install, "app.txt"), Path.Combine(operation, "backup", "app.txt"));
            // The journal sits in the install's .dalvotec folder, outside the operation. Its
            // presence alone marks the installation as mid-apply.
            File.WriteAllBytes(Path.Combine(install, ".dalvotec", "current.json"), JsonSerializer.SerializeToUtf8Bytes(
                new DirectoryJournal(2, "", "applying", plan), DirectoryJsonContext.Default.DirectoryJournal));

            var executor = provider.GetRequiredService<DirectoryUpdateExecutor>();
            // While an apply journal exists, the application lock is refused.
            Assert.Throws<InvalidOperationException>(() => executor.AcquireApplicationLock());

            // Preparing again first recovers: app.txt comes back from backup/ with "one", and the
            // journal is removed.
            await using var next = await PrepareAsync(provider);
            Assert.Equal("one", File.ReadAllText(Path.Combine(install, "app.txt")));
            Assert.False(File.Exists(Path.Combine(install, ".dalvotec", "current.json")));
            // After recovery the lock can be taken; it is released at once.
            executor.AcquireApplicationLock().Dispose();
            await handoff.DisposeAsync();
        }
    }

    [Fact]
    public async Task TamperedHelperIsRefused()
    {
        using var scratch = new Scratch();
        var helper = scratch.Path(DirectoryFiles.HelperName);
        File.Copy(Path.Combine(AppContext.BaseDirectory, DirectoryFiles.HelperName), helper);
        File.Copy(Path.Combine(AppContext.BaseDirectory, DirectoryFiles.HelperName + ".sig"), helper + ".sig");
        // With no expected hash, VerifyAsync checks the .sig beside the file and returns the
        // file's uppercase SHA-256.
        var hash = await DirectoryHelper.VerifyAsync(helper, null, CancellationToken.None);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(helper))), hash);
        // An expected hash is also compared, and a mismatch is reported as bad data rather than a
        // signature failure.
        await Assert.ThrowsAsync<InvalidDataException>(() => DirectoryHelper.VerifyAsync(helper, new string('0', 64), CancellationToken.None));
        await File.AppendAllTextAsync(helper, "x");
        // One appended byte no longer matches the .sig, so signature checking fails.
        await Assert.ThrowsAsync<CryptographicException>(() => DirectoryHelper.VerifyAsync(helper, null, CancellationToken.None));
    }

    [Fact]
    public async Task EmbeddedWindowsHelperIsASignedX64Executable()
    {
        using var scratch = new Scratch();
        var helper = scratch.Path("Dalvotec.Directory.Helper.exe");
        // The resource and its signature are written as name and name.sig, the pairing that
        // VerifyAsync reads.
        foreach (var suffix in new[] { "", ".sig" })
        {
            using var resource = typeof(DirectoryHelper).Assembly.GetManifestResourceStream(
                "Dalvotec.Windows.Dalvotec.Directory.Helper.exe" + suffix);
            Assert.NotNull(resource);
            using var file = File.Create(helper + suffix);
            resource.CopyTo(file);
        }
        // "MZ", then at e_lfanew "PE\0\0" and the machine field, 0x8664 for x64.
        var bytes = File.ReadAllBytes(helper);
        var pe = BitConverter.ToInt32(bytes, 0x3c);
        Assert.Equal("MZ", System.Text.Encoding.ASCII.GetString(bytes, 0, 2));
        Assert.Equal("PE\0\0", System.Text.Encoding.ASCII.GetString(bytes, pe, 4));
        Assert.Equal(0x8664, BitConverter.ToUInt16(bytes, pe + 4));
        await DirectoryHelper.VerifyAsync(helper, null, CancellationToken.None);
    }

    [Fact]
    public async Task ExecutorRefusesBadOptions()
    {
        var (scratch, server, install) = await SetupAsync();
        using (scratch) await using (server)
        {
            // Each change alone must be refused with an ArgumentException or subclass during
            // preparation: preserve paths that leave the folder or have an empty segment, a rooted
            // or folder-like restart entry, zero archive entries, or a six-minute parent exit
            // timeout.
            foreach (var change in new Action<UpdateOptions>[]
            {
                options => options.PreservePaths = ["../outside"],
                options => options.PreservePaths = ["a//b"],
                options => options.RestartEntryPoint = "/bin/sh",
                options => options.RestartEntryPoint = "bin/",
                options => options.MaxArchiveEntries = 0,
                options => options.ParentExitTimeout = TimeSpan.FromMinutes(6),
            })
            {
                using var provider = Services(scratch, server, install, change);
                await Assert.ThrowsAnyAsync<ArgumentException>(() => PrepareAsync(provider));
            }
            // An archive that expands beyond the limit is refused by preparation.
            using var limited = Services(scratch, server, install, options => options.MaxExpandedBytes = 4);
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => PrepareAsync(limited));
            Assert.StartsWith("Archive preparation failed", error.Message);
            Assert.Empty(Operations(install));
        }
    }

    [Fact]
    public void ReadResultMapsInstallationAndPhase()
    {
        // The work folder is never created. ReadResult only compares the outcome's operation name
        // with the folder's name.
        var work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        UpdateResult Read(string installation, string restart = "notRequested", string? error = null) =>
            DirectoryFiles.ReadResult(work, new DirectoryOutcome(2, Path.GetFileName(work), "", "2", installation, restart, error!, []));
        Assert.Equal(new UpdateResult(UpdateResultStatus.Completed, UpdatePhase.Completed), Read("installed"));
        // "restored" and "recoveryRequired" both report the Restoring phase; "unchanged" with an
        // error counts as Failed during Applying.
        Assert.Equal(new UpdateResult(UpdateResultStatus.Restored, UpdatePhase.Restoring, "e"), Read("restored", error: "e"));
        Assert.Equal(UpdatePhase.Restoring, Read("recoveryRequired").Phase);
        Assert.Equal(new UpdateResult(UpdateResultStatus.Failed, UpdatePhase.Applying, "e"), Read("unchanged", error: "e"));
        Assert.Equal(UpdateResultStatus.Unchanged, Read("unchanged").Status);
        Assert.Equal(UpdateResultStatus.Busy, Read("busy").Status);
        // An unknown installation state or restart value is rejected, not guessed.
        Assert.Throws<InvalidDataException>(() => Read("other"));
        Assert.Throws<InvalidDataException>(() => Read("installed", "maybe"));
        // An outcome whose operation name differs from the work folder's name is rejected.
        Assert.Throws<InvalidDataException>(() => DirectoryFiles.ReadResult(work,
            new DirectoryOutcome(2, Guid.NewGuid().ToString("N"), "", "2", "installed", "notRequested", null!, [])));
    }
}
