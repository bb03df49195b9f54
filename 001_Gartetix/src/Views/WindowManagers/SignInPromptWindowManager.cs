using Gartetix.Windows.AppShell;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// Shows and closes the sign-in prompt through the app shell.
/// </summary>
public sealed class SignInPromptWindowManager
{
    public static SignInPromptWindowManager Instance { get; } = new();

    /// <summary>
    /// Reads the shell's state; this manager keeps none of its own.
    /// </summary>
    public bool IsVisible => Shell.IsSignInVisible;

    public void Show()
    {
        Shell.ShowSignIn(false);
    }

    public void Close()
    {
        Shell.CloseSignIn();
    }
}
