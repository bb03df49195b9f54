using System.Windows;

using Gartetix.Services.Authentication;
using Gartetix.Services.Workspace;
using Gartetix.Views.WindowManagers;
using Gartetix.Utilities;

using Gartetix.Localization;

namespace Gartetix.Views.Workspace;

/// <summary>
/// Compares the account in the signed-in state to the one a browser link named before recording
/// starts. The choice is never made for the user - sign-out waits until they pick.
///
/// The dialog is synchronous on purpose: it is modal, and it has to settle before the recorder
/// reads the account or the target.
/// </summary>
public static class AccountMismatchPrompt
{
    /// <summary>
    /// Indexes into the option list passed to LightChoiceDialog. They must match the order of the
    /// three labels below.
    /// </summary>
    private const int SignInWithBrowserAccount = 0;
    private const int KeepRecordingHere = 1;
    private const int Cancel = 2;

    /// <summary>
    /// Resolves a mismatch around a recording that is about to start. True when recording may
    /// proceed; false when it must not - either because the browser's account is being signed
    /// in first, or because the user cancelled.
    /// </summary>
    public static bool ConfirmBeforeRecorder()
    {
        var store = WorkspaceTargetStore.Instance;
        var pending = store.HandOff;
        // No link was handed off, so there is no account to compare.
        if (pending is null)
        {
            return true;
        }

        var signedInUserId = AuthService.Instance.UserId;
        // The same account on both sides needs no question.
        if (!RecordingHandOffParser.IsDifferentAccount(pending.UserId, signedInUserId))
        {
            return true;
        }

        // A modal dialog needs the dispatcher. Off it, the link's workspace target is dropped
        // and recording goes on with the app's account.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || !dispatcher.CheckAccess())
        {
            Logger.Warning("[ACCOUNT_MISMATCH] Mismatch detected off the UI thread; dropping the link's workspace target");
            store.Clear("account mismatch (no UI)");
            return true;
        }

        Logger.Warning("[ACCOUNT_MISMATCH] Browser link is for a different account than the signed-in app account");

        var signedInEmail = store.SignedInEmail;
        var hasEmail = !string.IsNullOrWhiteSpace(signedInEmail);

        // Blocks until the user picks. A close without a choice returns Cancel.
        var choice = LightChoiceDialog.Ask(
            S.Workspace_Mismatch_Title,
            hasEmail ? S.Workspace_Mismatch_Message(signedInEmail!) : S.Workspace_Mismatch_MessageNoEmail,
            [
                S.Workspace_Mismatch_SignInBrowser,
                hasEmail ? S.Workspace_Mismatch_KeepAs(signedInEmail!) : S.Workspace_Mismatch_KeepThisAccount,
                S.Common_Cancel
            ],
            cancelIndex: Cancel);

        switch (choice)
        {
            case SignInWithBrowserAccount:
                Logger.Info("[ACCOUNT_MISMATCH] User chose to sign in with the browser's account");
                // The pending hand-off is set again after signing out, so the link's target is in
                // place for the next sign-in.
                AuthService.Instance.SignOut();
                store.SetFromDeepLink(pending);
                SignInPromptWindowManager.Instance.Show();
                // Recording does not start now; it waits for the browser's account to be signed
                // in.
                return false;

            case KeepRecordingHere:
                Logger.Info("[ACCOUNT_MISMATCH] User chose to keep recording with the app's account");
                store.Clear("kept the app's account");
                return true;

            case Cancel:
            // Any index outside the three options is treated as cancel.
            default:
                Logger.Info("[ACCOUNT_MISMATCH] User cancelled");
                store.Clear("account mismatch cancelled");
                return false;
        }
    }
}
