using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using Gartetix.Localization;
using Gartetix.Utilities;

namespace Gartetix.Views.Recording;

/// <summary>
/// Owns the countdown before a recording: it counts down over the area about to be recorded, then
/// shows "Starting recording…" while the start runs, and closes once the recording is live. A start
/// that fails turns the same window into the failure, with Try again.
/// </summary>
public sealed class CountdownController
{
    /// <summary>After this long starting, the window says it is taking longer than usual.</summary>
    private static readonly TimeSpan SlowAfter = TimeSpan.FromSeconds(8);

    private CountdownWindow? _window;
    private DispatcherTimer? _timer;
    private Func<Task>? _onProceed;
    private Action? _onAborted;
    private string? _caption;
    private string? _failureDetails;
    private int _remaining;
    private bool _proceeding;

    public static CountdownController Shared { get; } = new();

    private CountdownController() { }

    /// <summary>A countdown, a start or a failure is on screen.</summary>
    public bool IsShowing => _window != null;

    /// <summary>
    /// Counts <paramref name="seconds"/> down centred on <paramref name="area"/> (physical pixels),
    /// then runs <paramref name="onProceed"/>. <paramref name="onAborted"/> runs when the user
    /// cancels, whether counting or starting. Call on the UI thread.
    /// </summary>
    public Window Show(Rectangle area, int seconds, Func<Task>? onProceed, Action? onAborted, string? caption = null)
    {
        CloseWindow();
        _onProceed = onProceed;
        _onAborted = onAborted;
        _caption = caption;
        _failureDetails = null;
        _remaining = Math.Max(0, seconds);

        var window = new CountdownWindow();
        window.CancelRequested += Abort;
        window.BackRequested += Abort;
        window.StartNowRequested += () => _ = ProceedAsync();
        window.TryAgainRequested += () => _ = ProceedAsync();
        window.CopyDetailsRequested += CopyDetails;
        _window = window;

        if (_remaining == 0)
        {
            window.ShowPreparing(caption, slow: false);
            window.Present(() => window.CenterOn(area));
            _ = ProceedAsync();
            return window;
        }

        window.ShowCounting(_remaining, _remaining, caption);
        window.Present(() => window.CenterOn(area));
        window.StartRing(_remaining);
        window.TakeKeyboard();
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => CountDown(), window.Dispatcher);
        _timer.Start();
        return window;
    }

    /// <summary>
    /// Shows a start failure in the countdown when it is still on screen; false when there is no
    /// countdown to take it, so the caller shows it elsewhere.
    /// </summary>
    public bool TryShowFailure(string message, string details)
    {
        var window = _window;
        if (window == null || !window.IsVisible)
        {
            return false;
        }

        StopTimer();
        _failureDetails = details;
        window.ShowFailed(message);
        window.TakeKeyboard();
        HudAnnouncer.Announce(window, S.Countdown_A11y_Failed(message), important: true);
        return true;
    }

    /// <summary>Closes the countdown without calling it off — the recording it started is live.</summary>
    public void Close() => CloseWindow();

    private void CountDown()
    {
        if (_window == null || _window.Phase != CountdownPhase.Counting)
        {
            StopTimer();
            return;
        }

        _remaining--;
        if (_remaining > 0)
        {
            _window.SetRemaining(_remaining);
            return;
        }

        _ = ProceedAsync();
    }

    private async Task ProceedAsync()
    {
        var window = _window;
        // Enter and the last tick can land together; the start runs once.
        if (window == null || _proceeding)
        {
            return;
        }

        _proceeding = true;
        StopTimer();
        window.ShowPreparing(_caption, slow: false);
        window.TakeKeyboard();
        var slow = new DispatcherTimer(SlowAfter, DispatcherPriority.Normal, (sender, _) =>
        {
            ((DispatcherTimer)sender!).Stop();
            if (ReferenceEquals(_window, window) && window.Phase == CountdownPhase.Preparing)
            {
                window.ShowPreparing(_caption, slow: true);
            }
        }, window.Dispatcher);
        slow.Start();

        try
        {
            await (_onProceed?.Invoke() ?? Task.CompletedTask);
            // Still starting means the recording is live now; a failure has turned the window
            // into the failed phase, and a cancel has already closed it.
            if (ReferenceEquals(_window, window) && window.Phase == CountdownPhase.Preparing)
            {
                CloseWindow();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[COUNTDOWN] Starting the recording failed");
            if (ReferenceEquals(_window, window) && window.Phase == CountdownPhase.Preparing)
            {
                TryShowFailure(S.Toast_Unexpected_Message, ex.GetType().Name + ": " + Logger.RedactSensitiveText(ex.Message));
            }
        }
        finally
        {
            slow.Stop();
            _proceeding = false;
        }
    }

    /// <summary>Cancel or Esc: the countdown goes, and whatever it started is called off.</summary>
    private void Abort()
    {
        var aborted = _onAborted;
        CloseWindow();
        aborted?.Invoke();
    }

    private void CopyDetails()
    {
        try
        {
            Clipboard.SetText(_failureDetails ?? string.Empty);
            if (_window != null) HudAnnouncer.Announce(_window, S.Upload_A11y_DetailsCopied);
        }
        catch (Exception ex)
        {
            Logger.Warning("[COUNTDOWN] Copying the details failed: {Message}", ex.Message);
        }
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void CloseWindow()
    {
        StopTimer();
        var window = _window;
        _window = null;
        _onProceed = null;
        _onAborted = null;
        window?.CloseImmediately();
    }
}
