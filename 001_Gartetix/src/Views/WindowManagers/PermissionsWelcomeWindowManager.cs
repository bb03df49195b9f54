using Gartetix.Views.Onboarding;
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
        // onContinue waits for the user to finish setup, and runs once.
        if (onContinue is not null)
        {
            // Unsubscribes before calling, so onContinue runs on the first Finished only, even if
            // it throws.
            void Continue() { SetupWindow.Finished -= Continue; onContinue(); }
            SetupWindow.Finished += Continue;
        }
        // Opens the setup window on its permissions step.
        Shell.ShowSetup(SetupWindow.Step.Permissions);
    }

    public void Close()
    {
    }
}
