/*
 * A short application that updates an installation with Dalvotec, as the README walks through.
 *   dotnet run --project examples/Dalvotec.Example -- <verb> [arguments]
 * Verbs: check | history [offset] | cache | clear-cache | update [--no-restart|--cancel] | lock
 * Settings come from the environment: DALVOTEC_URL (metadata endpoint, default
 * http://127.0.0.1:5080/update), DALVOTEC_TARGET (installation directory), DALVOTEC_VERSION (the
 * version this installation runs, default the example's own), DALVOTEC_RESTART (entry point to
 * start after the update), DALVOTEC_PRESERVE (paths to keep, separated by ';'),
 * DALVOTEC_DOWNLOADS (download cache directory).
 */
using Dalvotec;
using Dalvotec.Directory;
using Microsoft.Extensions.DependencyInjection;

string? Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

var options = new UpdateOptions
{
    TargetDirectory = Setting("DALVOTEC_TARGET"),
    RestartEntryPoint = Setting("DALVOTEC_RESTART"),
    PreservePaths = Setting("DALVOTEC_PRESERVE")?.Split(';') ?? [],
    DownloadDirectory = Setting("DALVOTEC_DOWNLOADS"),
    AppId = "Dalvotec.Example",
};
var services = new ServiceCollection();
services.AddDalvotec(new Uri(Setting("DALVOTEC_URL") ?? "http://127.0.0.1:5080/update"), options);
using var provider = services.BuildServiceProvider();
var manager = provider.GetRequiredService<IUpdateManager>();
var executor = provider.GetRequiredService<DirectoryUpdateExecutor>();
var checker = provider.GetRequiredService<IUpdateChecker>();
var pinned = Setting("DALVOTEC_VERSION");
var version = pinned ?? manager.CurrentVersion;
// Without a pinned version the manager checks with its own CurrentVersion.
Task<UpdateCheckResult> CheckAsync() => pinned is null ? manager.CheckAsync() : checker.CheckAsync(pinned);

switch (args.FirstOrDefault())
{
    case "check":
    {
        var result = await CheckAsync();
        Console.WriteLine($"Current version: {version}");
        Console.WriteLine($"Status: {result.Status}");
        Console.WriteLine($"Latest: {result.Latest?.Version ?? "none"}");
        Console.WriteLine($"Update offered: {result.Update?.Version ?? "no"}");
        return 0;
    }
    case "history":
    {
        var page = await manager.GetHistoryAsync(args.Length > 1 ? int.Parse(args[1]) : 0);
        foreach (var item in page.Items)
            Console.WriteLine($"{item.Version}\t{item.PublishedAt:yyyy-MM-dd}\t{item.PackageSize} bytes\t{item.Notes}");
        Console.WriteLine($"Next offset: {page.NextOffset?.ToString() ?? "none"}");
        return 0;
    }
    case "cache":
    {
        var info = await manager.GetDownloadCacheInfoAsync();
        Console.WriteLine($"Cached: {info.Bytes} bytes, in use: {info.RetainedBytes} bytes");
        return 0;
    }
    case "clear-cache":
    {
        var cleared = await manager.ClearDownloadCacheAsync();
        Console.WriteLine($"Deleted: {cleared.DeletedBytes} bytes, busy: {cleared.Busy}, errors: {cleared.Errors.Count}");
        foreach (var error in cleared.Errors) Console.WriteLine($"  {error.Key}: {error.Value}");
        return 0;
    }
    case "update":
    {
        var update = (await CheckAsync()).Update;
        if (update is null)
        {
            Console.WriteLine("No update is offered.");
            return 0;
        }
        var stage = (UpdateProgressStage)(-1);
        var progress = new SynchronousProgress(report =>
        {
            if (report.Stage == stage && report.Completed != report.Total) return;
            stage = report.Stage;
            Console.WriteLine($"{report.Stage}: {report.Completed}/{report.Total?.ToString() ?? "?"} bytes");
        });
        await using var handoff = await manager.DownloadAndPrepareAsync(update, progress);
        Console.WriteLine($"Prepared {update.Version}.");
        var result = args.Contains("--cancel") ? await handoff.CancelAsync()
            : await handoff.CommitAsync(!args.Contains("--no-restart") && handoff.CanRestart);
        Console.WriteLine($"Result: {result.Status}, phase {result.Phase}{(result.Message is null ? "" : ": " + result.Message)}");
        // The application exits now, so the helper can replace its directory.
        return result.Status is UpdateResultStatus.Started or UpdateResultStatus.Cancelled ? 0 : 1;
    }
    case "lock":
        try
        {
            using var held = executor.AcquireApplicationLock();
            Console.WriteLine("Application lock acquired.");
            return 0;
        }
        catch (Exception error) when (error is InvalidOperationException or IOException)
        {
            Console.WriteLine($"Application lock refused: {error.Message}");
            return 1;
        }
    default:
        Console.Error.WriteLine("Verbs: check | history [offset] | cache | clear-cache | update [--no-restart|--cancel] | lock");
        return 2;
}

/// <summary>Reports on the calling thread, so lines print in order.</summary>
sealed class SynchronousProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => report(value);
}
