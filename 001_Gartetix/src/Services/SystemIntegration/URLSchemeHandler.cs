using System.Web;
using Gartetix.Core.Models.Authentication;
using Gartetix.Features.Setup;
using Gartetix.Services.Authentication;
using Gartetix.Services.UI;
using Gartetix.Services.Workspace;
using Gartetix.Utilities;
using Gartetix.Views.Workspace;
using Gartetix.Windows.AppShell;

namespace Gartetix.Services.SystemIntegration;

/// <summary>
/// Handles the app's protocol links (gartetix-windows:// or gartetix://):
/// <list type="bullet">
/// <item><c>…://auth?state=&amp;token=&amp;refresh_token=&amp;user_id=&amp;email=</c>: the browser
/// sign-in coming back. The state must be the one this launch sent out.</item>
/// <item>any other link (e.g. <c>…://record?team_id=&amp;project_id=&amp;user_id=</c>): open the recorder,
/// with the workspace the link names as the next recording's target.</item>
/// </list>
/// </summary>
public sealed class URLSchemeHandler
{
    public static URLSchemeHandler Instance { get; } = new();

    private URLSchemeHandler() { }

    /// <summary>True when the link was taken; a refused sign-in callback is false.</summary>
    public bool ProcessURL(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !ProtocolActivationParser.IsGartetixActivationUrl(url))
        {
            Logger.Warning("[URL] Not a Gartetix link");
            return false;
        }

        return string.Equals(uri.Host, "auth", StringComparison.OrdinalIgnoreCase)
            ? CompleteSignIn(AuthService.Instance, HttpUtility.ParseQueryString(uri.Query),
                // Setup, the sign-in window and the toasts react to it: on the UI thread.
                () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(SignInFlow.Shared.Complete))
            : OpenRecorder(uri.Query);
    }

    /// <summary>
    /// Checks the callback's state, then saves the session. <paramref name="onSignedIn"/> runs once the
    /// session is stored.
    /// </summary>
    internal static bool CompleteSignIn(AuthService auth, System.Collections.Specialized.NameValueCollection query, Action onSignedIn)
    {
        var check = auth.ConsumeSignInState(query["state"]);
        if (check != SignInCallbackCheck.Valid)
        {
            Logger.Warning("[URL] Sign-in callback refused: {Check}", check);
            return false;
        }

        var token = query["token"];
        var userId = query["user_id"];
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(userId))
        {
            Logger.Warning("[URL] Sign-in callback without a token or user");
            auth.CancelPendingSignIn();
            return false;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await auth.SignInAsync(token, userId, query["refresh_token"], query["email"]).ConfigureAwait(false);
                onSignedIn();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[URL] Saving the sign-in failed");
            }
        });
        return true;
    }

    private static bool OpenRecorder(string query)
    {
        WorkspaceTargetStore.Instance.SetFromDeepLink(RecordingHandOffParser.Parse(query, DateTime.UtcNow));
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Signed out: Setup first; the link's target waits for its own account to sign in.
            if (ShellCommands.NeedsSetup) ShellCommands.OpenLauncher();
            else if (AccountMismatchPrompt.ConfirmBeforeRecorder()) ShellCommands.OpenLauncher();
        });
        return true;
    }
}
