/*
 * Registers Dalvotec's default services in an IServiceCollection, with or without a metadata URL.
 * Both public overloads feed Register. It adds an options singleton and factories that build the
 * update checker, the downloader and the directory executor from those options, plus the SHA-256
 * verifier and the update manager. Every registration uses TryAdd, so services a caller registered
 * earlier are kept, and calling AddDalvotec again adds nothing new.
 */
using Dalvotec.Directory;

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
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddDalvotec(
        this Microsoft.Extensions.DependencyInjection.IServiceCollection services,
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
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddDalvotec(
        this Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        UpdateOptions? options = null) => Register(services, options ?? new UpdateOptions(), null);

    private static Microsoft.Extensions.DependencyInjection.IServiceCollection Register(
        Microsoft.Extensions.DependencyInjection.IServiceCollection services, UpdateOptions options, Uri? updateUrl)
    {
        // Both overloads reach this null check, so a null collection fails here rather than in the
        // public methods.
        ArgumentNullException.ThrowIfNull(services);
        Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions
            .TryAddSingleton(services, options.Snapshot());
        // updateUrl is null when the overload without a URL was used, and it is passed to
        // FromOptions as is.
        Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions
            .TryAddSingleton<IUpdateChecker>(services, provider => JsonUpdateChecker.FromOptions(
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                    .GetRequiredService<UpdateOptions>(provider), updateUrl));
        // No HttpClient is passed, so each downloader creates and owns one, which is released when
        // the container disposes the singleton.
        Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions
            .TryAddSingleton<IUpdateFileProvider>(services, provider =>
            {
                var snapshot = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                    .GetRequiredService<UpdateOptions>(provider);
                return new UpdateFileDownloader(directory: snapshot.DownloadDirectory,
                    maxBytes: snapshot.MaxDownloadBytes, maxCacheBytes: snapshot.MaxCacheBytes,
                    cacheRetention: snapshot.CacheRetention);
            });
        Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions
            .TryAddSingleton<IUpdateFileVerifier, Sha256Verifier>(services);
        // Registered under its concrete type so that the IUpdateExecutor registration below can
        // reuse the same instance.
        Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions
            .TryAddSingleton(services, provider => new DirectoryUpdateExecutor(
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                    .GetRequiredService<UpdateOptions>(provider)));
        // Forwards to the DirectoryUpdateExecutor singleton, so both service types resolve to one
        // object.
        Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions
            .TryAddSingleton<IUpdateExecutor>(services, provider =>
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                    .GetRequiredService<DirectoryUpdateExecutor>(provider));
        // The container builds UpdateManager from the services registered above.
        Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions
            .TryAddSingleton<IUpdateManager, UpdateManager>(services);
        return services;
    }
}
