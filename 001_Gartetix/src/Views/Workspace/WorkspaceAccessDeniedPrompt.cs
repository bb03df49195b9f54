/*
 * Turns a refused-workspace error into a modal explanation. An error code of
 * "no_recordable_workspace" gets only an OK button. Any other refusal offers to choose another
 * workspace. Only that choice clears the stored target, asks for the picker and shows the
 * launcher.
 */
using Gartetix.Localization;
using Gartetix.Services.API;
using Gartetix.Services.Workspace;
using Gartetix.Utilities;
using Gartetix.Views.WindowManagers;

namespace Gartetix.Views.Workspace;

/// <summary>
/// Explains a workspace that refused a recording and, where another workspace may be picked,
/// offers to open the picker in the launcher.
/// </summary>
public static class WorkspaceAccessDeniedPrompt
{
    public static void Show(ApiForbiddenException error)
    {
        var message = string.IsNullOrWhiteSpace(error.Message)
            ? S.Launcher_Banner_WorkspaceBlockedFallback
            : error.Message;

        if (string.Equals(error.ErrorCode, "no_recordable_workspace", StringComparison.Ordinal))
        {
            LightChoiceDialog.Ask(S.Launcher_WorkspaceDisabledTooltip, message, [S.Common_OK], cancelIndex: 0);
            return;
        }

        // A blank server message, which was replaced by the banner fallback above, is shown here
        // in the start-blocked wording instead.
        if (message == S.Launcher_Banner_WorkspaceBlockedFallback)
        {
            message = S.Launcher_StartBlocked_Workspace;
        }

        var choice = LightChoiceDialog.Ask(
            S.Launcher_WorkspaceDisabledTooltip,
            message,
            [S.Workspace_ChooseAnother, S.Common_Close],
            cancelIndex: 1);
        // Close, Esc or closing the window all answer index 1, so only the first button goes on.
        if (choice != 0)
        {
            return;
        }

        // The refused target is cleared before the launcher is shown. Any failure here is only
        // logged.
        try
        {
            var store = WorkspaceTargetStore.Instance;
            store.Clear("workspace refused (403)");
            store.RequestPicker();
            RecordingLauncherWindowManager.Instance.Show();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[WORKSPACE_ACCESS] Failed to open the workspace picker");
        }
    }
}
