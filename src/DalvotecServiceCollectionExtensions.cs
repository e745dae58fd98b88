/*
 * Registers Dalvotec's default services in an IServiceCollection, with or without a metadata URL.
 * Both public overloads feed Register. It adds an options singleton and factories that build the
 * update checker, the downloader and the directory executor from those options, plus the SHA-256
 * verifier and the update manager. Every registration uses TryAdd, so services a caller registered
 * earlier are kept, and calling AddDalvotec again adds nothing new.
 */
using Dalvotec.Directory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dalvotec;

/// <summary>Registers Dalvotec services with the system dependency-injection container.</summary>
/// <example>
/// <code>
/// var updateUri = new Uri("https://updates.example/myapp.json");
/// var services = new ServiceCollection();
/// services.AddDalvotec(updateUri);
/// </code>
/// </example>
public static class DalvotecServiceCollectionExtensions
{
    /// <summary>Adds default directory, checksum, update checking, and downloading services.</summary>
    /// <param name="services">Target service collection.</param>
    /// <param name="updateUrl">HTTPS metadata endpoint.</param>
    /// <param name="options">Optional runtime options. Defaults are used when omitted.</param>
    /// <returns><paramref name="services"/> for chaining.</returns>
    public static IServiceCollection AddDalvotec(
        this IServiceCollection services,
        Uri updateUrl,
        UpdateOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(updateUrl);
        // Null options fall back to a default UpdateOptions; only this overload requires a URL.
        return Register(services, options ?? new UpdateOptions(), updateUrl);
    }

    /// <summary>Adds default directory-package services with an explicit metadata endpoint.</summary>
    /// <param name="services">Target service collection.</param>
    /// <param name="options">Optional runtime options.</param>
    public static IServiceCollection AddDalvotec(
        this IServiceCollection services,
        UpdateOptions? options = null) => Register(services, options ?? new UpdateOptions(), null);

    private static IServiceCollection Register(
        IServiceCollection services, UpdateOptions options, Uri? updateUrl)
    {
        // Both overloads reach this null check, so a null collection fails here rather than in the
        // public methods.
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton(options.Snapshot());
        // updateUrl is null when the overload without a URL was used, and it is passed to
        // FromOptions as is.
        services.TryAddSingleton<IUpdateChecker>(provider => JsonUpdateChecker.FromOptions(
            provider.GetRequiredService<UpdateOptions>(), updateUrl));
        // No HttpClient is passed, so each downloader creates and owns one, which is released when
        // the container disposes the singleton.
        services.TryAddSingleton<IUpdateFileProvider>(provider =>
        {
            var snapshot = provider.GetRequiredService<UpdateOptions>();
            return new UpdateFileDownloader(directory: snapshot.DownloadDirectory,
                maxBytes: snapshot.MaxDownloadBytes, maxCacheBytes: snapshot.MaxCacheBytes,
                cacheRetention: snapshot.CacheRetention);
        });
        services.TryAddSingleton<IUpdateFileVerifier, Sha256Verifier>();
        // Registered under its concrete type so that the IUpdateExecutor registration below can
        // reuse the same instance.
        services.TryAddSingleton(provider => new DirectoryUpdateExecutor(
            provider.GetRequiredService<UpdateOptions>()));
        // Forwards to the DirectoryUpdateExecutor singleton, so both service types resolve to one
        // object.
        services.TryAddSingleton<IUpdateExecutor>(provider =>
            provider.GetRequiredService<DirectoryUpdateExecutor>());
        // The container builds UpdateManager from the services registered above.
        services.TryAddSingleton<IUpdateManager, UpdateManager>();
        return services;
    }
}
