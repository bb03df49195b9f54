using System.Windows;
using Gartetix.Localization;
using Gartetix.Services.Recording;
using Gartetix.UI.DesignSystem;
using Gartetix.Views.Workspace;

namespace Gartetix.Views.Upload;

/// <summary>The upload's surface on screen: the card stack, workspace toasts and the clipboard, on the UI thread.</summary>
public sealed class UploadCardSurface : IUploadSurface
{
    /// <summary>
    /// Fire-and-forget UI dispatch. On the UI thread the action runs inline; otherwise it is
    /// posted and not awaited, so callers must not depend on it having run.
    /// </summary>
    public void Post(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }

    public async Task<T?> InvokeAsync<T>(Func<T> func)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            return default;
        }

        return dispatcher.CheckAccess() ? func() : await dispatcher.InvokeAsync(func);
    }

    public UploadCardModel Open(PendingRecording pending, bool fresh)
    {
        var manifest = pending.Manifest;

        // The frame is where the recording actually was. Only the fresh hand-off still knows that;
        // a recovered take has no LastRecordingArea left, so it opens on the primary display.
        var frame = IntPtr.Zero;
        // LastRecordingArea is checked against this recording's id so that an area left over from
        // a different take is not used. Centre example: Left 100 and Width 800 give x = 500.
        if (fresh
            && RecordingManager.Instance.LastRecordingArea is var area
            && area.HasValue && area.Value.Item1 == manifest.RecordingId)
        {
            frame = HudScreens.MonitorFromPixel(
                area.Value.Item2.Left + (area.Value.Item2.Width / 2),
                area.Value.Item2.Top + (area.Value.Item2.Height / 2));
        }

        return UploadCardStack.Shared.Open(
            manifest.RecordingId,
            UploadCardText.Title(manifest.CreatedAtUtc, manifest.DurationMs),
            manifest.CreatedAtUtc == default
                ? S.A11y_Recording
                : UploadCardText.ShortDate(manifest.CreatedAtUtc.ToLocalTime(), Loc.Culture),
            frame);
    }

    public void Reveal(UploadCardModel card) => UploadCardStack.Shared.Reveal(card);

    public void Announce(UploadCardModel card, string text) => UploadCardStack.Shared.Announce(card, text);

    public void Remove(UploadCardModel card) => UploadCardStack.Shared.Remove(card);

    public void MarkUploadStarted(UploadCardModel card) => UploadCardStack.Shared.MarkUploadStarted(card);

    public TimeSpan UploadElapsed(UploadCardModel card) => UploadCardStack.Shared.UploadElapsed(card);

    public void CloseAfter(UploadCardModel card, TimeSpan delay) => UploadCardStack.Shared.CloseAfter(card, delay);

    public void ShowNotices(params string?[] messages) => WorkspaceNoticeToast.ShowMessages(messages!);

    public void CopyText(string text) => Clipboard.SetText(text);
}
