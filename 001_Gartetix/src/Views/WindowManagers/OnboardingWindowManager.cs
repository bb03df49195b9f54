using Gartetix.Windows.AppShell;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// The setup carousel is one window; this manager only routes the old entry points into it.
/// </summary>
public sealed class OnboardingWindowManager
{
    public static OnboardingWindowManager Instance { get; } = new();

    /// <summary>
    /// Every call opens the same setup window, whatever the arguments.
    /// </summary>
    public void Show(bool markCompletion = true, bool continueFlowAfterFinish = true)
    {
        Shell.ShowSetup();
    }

    /// <summary>
    /// The setup window belongs to the shell; this manager has nothing to close.
    /// </summary>
    public void Close()
    {
    }
}
