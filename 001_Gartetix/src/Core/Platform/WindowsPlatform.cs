using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Gartetix.Utilities;

namespace Gartetix.Core.Platform;

/// <summary>This install as the backend sees it.</summary>
public sealed class WindowsPlatformInfo : IPlatformInfo
{
    public string AppVersion => Services.Updates.UpdateService.CurrentVersion;
    public int BuildNumber => Utilities.AppVersion.BuildNumber;
    public string Platform => "windows";
    public string OperatingSystem { get; } = "Windows " + Environment.OSVersion.Version;
    public string DeviceName { get; } = Environment.MachineName;
    public string UserAgent => $"Gartetix-Windows/{AppVersion} ({OperatingSystem}; build {BuildNumber})";
}

/// <summary>Opens pages through the shell, which picks the user's default browser.</summary>
public sealed class ShellUrlLauncher : IUrlLauncher
{
    public Task<bool> OpenAsync(Uri uri)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[SHELL] Could not open {Url}", Logger.SanitizeUriForLog(uri.AbsoluteUri));
            return Task.FromResult(false);
        }
    }
}

/// <summary>The WPF dispatcher of the running app; before it exists, work runs where it is posted.</summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    public void Post(Action action)
    {
        if (Application.Current?.Dispatcher is { } dispatcher) dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
        else action();
    }
}
