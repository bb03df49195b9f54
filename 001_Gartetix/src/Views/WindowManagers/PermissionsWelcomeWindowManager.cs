using Gartetix.Windows.AppShell;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// Permissions is part of one onboarding flow now, not a window of its own, so this opens the
/// setup window. The class name is what the entry point already calls.
/// </summary>
public sealed class PermissionsWelcomeWindowManager
{
    public static PermissionsWelcomeWindowManager Instance { get; } = new();

    public void Show(Action? onContinue = null)
    {
        Shell.ShowSetup();
    }

    public void Close()
    {
    }
}
