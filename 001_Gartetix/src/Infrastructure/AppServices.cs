using Gartetix.Services.Authentication;
using Gartetix.Services.Diagnostics;
using Gartetix.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Gartetix.Infrastructure;

/// <summary>
/// The app's one service provider. Built by App at start; code that runs before that (or in a
/// test) sees <see cref="TryGetService{T}"/> return null instead of building half a graph.
/// </summary>
public static partial class AppServices
{
    private static readonly object Sync = new();
    private static ServiceProvider? _provider;

    public static ServiceProvider GetOrCreateServiceProvider()
    {
        lock (Sync)
        {
            return _provider ??= Register(new ServiceCollection()).BuildServiceProvider();
        }
    }

    public static T GetRequiredService<T>() where T : notnull =>
        GetOrCreateServiceProvider().GetRequiredService<T>();

    public static T? TryGetService<T>() where T : class => _provider?.GetService<T>();

    /// <summary>Singletons: each service here is the one the rest of the app also reaches through its Instance.</summary>
    private static IServiceCollection Register(IServiceCollection services)
    {
        services.AddSingleton(_ => AuthService.Instance);
        services.AddSingleton<IProblemReporter>(sp => new ProblemReporter(sp.GetRequiredService<AuthService>(),
            Path.Combine(Configuration.GetAppDataFolderPath(), "logs"),
            Path.Combine(Configuration.GetAppDataFolderPath(), "reports")));
        RegisterRecording(services);
        return services;
    }

    /// <summary>The recording services (AppServices.Recording.cs); a part of the program that isn't built yet registers nothing.</summary>
    static partial void RegisterRecording(IServiceCollection services);
}
