using Gartetix.UI.DesignSystem;

namespace Gartetix.Views.Workspace;

/// <summary>
/// Shows workspace notices as one informational toast - blank entries dropped, repeats shown once.
/// </summary>
public static class WorkspaceNoticeToast
{
    public static void ShowMessages(params string[] messages)
    {
        // Blank entries go first. Repeats are compared after trimming and by ordinal, so text that
        // differs only in surrounding spaces shows once.
        var lines = messages
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Nothing left after filtering shows no toast.
        if (lines.Count == 0)
        {
            return;
        }

        DsToasts.Show(string.Join("\n\n", lines), null, BannerKind.Info, null, null, null);
    }
}
