using Gartetix.Views.Upload;

namespace Gartetix.Services.Recording;

/// <summary>
/// Where an upload shows itself: its card, the notices around it, the clipboard. The upload loop
/// reaches the screen only through this, so it runs the same where there is no screen.
/// <see cref="UploadCardSurface"/> is the one on screen.
/// </summary>
public interface IUploadSurface
{
    /// <summary>Runs on the UI thread without waiting; dropped when there is no UI.</summary>
    void Post(Action action);

    /// <summary>Runs on the UI thread and returns its result; default when there is no UI.</summary>
    Task<T?> InvokeAsync<T>(Func<T> func);

    /// <summary>The recording's card; a fresh hand-off opens it on the screen the recording was on.</summary>
    UploadCardModel Open(PendingRecording pending, bool fresh);

    void Reveal(UploadCardModel card);
    void Announce(UploadCardModel card, string text);
    void Remove(UploadCardModel card);
    void MarkUploadStarted(UploadCardModel card);
    TimeSpan UploadElapsed(UploadCardModel card);
    void CloseAfter(UploadCardModel card, TimeSpan delay);
    void ShowNotices(params string?[] messages);
    void CopyText(string text);
}
