using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;
using Gartetix.Services.Shortcuts;
using Gartetix.Services.WindowManagement;
using Gartetix.ViewModels;
using Gartetix.Views.Upload;
using Microsoft.Extensions.DependencyInjection;

namespace Gartetix.Infrastructure;

public static partial class AppServices
{
    /// <summary>One of each: the recording manager is also <see cref="RecordingManager.Instance"/>.</summary>
    static partial void RegisterRecording(IServiceCollection services)
    {
        services.AddSingleton<IRecordingNotificationHub, RecordingNotificationHub>();
        services.AddSingleton<IRecordingStateMachine, RecordingStateMachine>();
        services.AddSingleton<IRecordingSessionService>(sp => new RecordingSessionService(sp.GetRequiredService<AuthService>()));
        services.AddSingleton<ICaptureOrchestrator>(_ => new CaptureOrchestrator(DisplayManager.Instance));
        services.AddSingleton<IEncodingPipeline, EncodingPipeline>();
        services.AddSingleton<IUploadManager>(sp => new RecordingUploadManager(
            sp.GetRequiredService<AuthService>(),
            sp.GetRequiredService<IRecordingSessionService>(),
            sp.GetRequiredService<IRecordingNotificationHub>(),
            new UploadCardSurface()));
        services.AddSingleton(sp => new RecordingManager(
            sp.GetRequiredService<IRecordingSessionService>(),
            sp.GetRequiredService<IRecordingStateMachine>(),
            sp.GetRequiredService<IRecordingNotificationHub>(),
            sp.GetRequiredService<IUploadManager>(),
            sp.GetRequiredService<ICaptureOrchestrator>(),
            sp.GetRequiredService<IEncodingPipeline>(),
            sp.GetRequiredService<AuthService>()));
        services.AddSingleton<IRecordingCoordinator>(sp => sp.GetRequiredService<RecordingManager>());
        services.AddSingleton<ShortcutManager>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<RecordingControlViewModel>();
    }
}
