using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Gartetix.Utilities;

namespace Gartetix.UI.DesignSystem;

/// <summary>Shows short notifications. When a <see cref="DsWindow"/> is active, the toast appears
/// <b>inside that window</b>, stacked at the bottom of its content; otherwise it appears in a small
/// <b>floating window</b> on the monitor under the cursor.</summary>
public static class DsToasts
{
    /// <summary>Toasts without an action close after 4 seconds; toasts with an action stay for
    /// 8 seconds so the user has time to click it.</summary>
    private static readonly TimeSpan Duration = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Eight seconds against four for plain toasts, giving time to reach the action button.
    /// </summary>
    private static readonly TimeSpan DurationWithAction = TimeSpan.FromSeconds(8);
    /// <summary>
    /// In-window stacks hold at most three toasts; the oldest is dropped first.
    /// </summary>
    private const int MaxVisible = 3;

    /// <summary>
    /// Only the floating toast is tracked, so that the next one can replace it.
    /// </summary>
    private static HudWindow? _floating;

    /// <summary>Shows a toast in the active <see cref="DsWindow"/>, or in a floating window when there
    /// is none. May be called from any thread.</summary>
    /// <param name="action">Optional action; a button titled <paramref name="actionTitle"/> runs it and
    /// closes the toast, and the toast stays longer.</param>
    /// <param name="closed">Called once, when the toast leaves the tree.</param>
    public static void Show(string title, string? message = null, BannerKind kind = BannerKind.Info,
                            string? actionTitle = null, Action? action = null, Action? closed = null)
    {
        // Null when there is no running application, for example during shutdown or in tests.
        var d = Application.Current?.Dispatcher;
        // No application to show it in: log the toast instead.
        if (d is null) { Logger.Info("[TOAST] {Title} {Message}", title, message ?? string.Empty); return; }

        // Marshal to the UI thread.
        if (!d.CheckAccess())
        {
            // The call is queued and this returns at once, so callers never block on the UI
            // thread.
            d.BeginInvoke(() => Show(title, message, kind, actionTitle, action, closed));
            return;
        }

        try
        {
            // Only an active and visible window receives the toast; an inactive window would hide
            // it from the user.
            var owner = Application.Current.Windows.OfType<DsWindow>()
                .FirstOrDefault(w => w.IsActive && w.IsVisible);
            // ShowIn returns false when the window has no content or adorner layer, and the toast
            // then falls back to the floating window.
            if (owner is not null && ShowIn(owner, title, message, kind, actionTitle, action, closed)) return;

            ShowFloating(title, message, kind, actionTitle, action, closed);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so showing a toast never throws into the
            // caller.
            Logger.Warning("[TOAST] Could not show a toast: {Message}", ex.Message);
        }
    }

    /// <summary>Shows the toast inside <paramref name="window"/>'s content through an adorner. Returns
    /// false when the window has no content or no adorner layer.</summary>
    public static bool ShowIn(Window window, string title, string? message = null, BannerKind kind = BannerKind.Info,
                              string? actionTitle = null, Action? action = null, Action? closed = null)
    {
        if (window.Content is not UIElement content) return false;
        var layer = AdornerLayer.GetAdornerLayer(content);
        if (layer is null) return false;

        var host = layer.GetAdorners(content)?.OfType<ToastStackAdorner>().FirstOrDefault();
        // One stack adorner per content element, created on first use and reused afterwards.
        if (host is null) { host = new ToastStackAdorner(content); layer.Add(host); }

        var toast = Make(title, message, kind, actionTitle, action, closed, hud: window is DsWindow { Surface: DsWindowSurface.Hud });
        // HUD windows use the in-window HUD toast style.
        if (window is DsWindow { Surface: DsWindowSurface.Hud })
        {
            // Overrides the floating HUD style set by Make with the in-window variant, and
            // restores the top spacing that Make cleared.
            toast.Style = (Style)Application.Current.FindResource("Gartetix.Hud.Toast.InWindow");
            toast.Margin = new Thickness(0, 8, 0, 0);
        }
        host.Add(toast, MaxVisible);
        // Removal from the stack unloads the toast, which stops its timer and fires the closed
        // callback.
        Arm(toast, hasAction: action is not null, close: () => host.Remove(toast));

        toast.CloseRequested += (_, _) => host.Remove(toast);
        Announce(toast);
        return true;
    }

    /// <summary>Shows the toast in a small floating window at the bottom right of the monitor under
    /// the cursor.</summary>
    public static void ShowFloating(string title, string? message = null, BannerKind kind = BannerKind.Info,
                                    string? actionTitle = null, Action? action = null, Action? closed = null)
    {
        // One floating toast at a time: a new one replaces the previous one.
        _floating?.Close();

        var toast = Make(title, message, kind, actionTitle, action, closed, hud: true);
        var window = new HudWindow { Title = title, HudContent = toast, KeepEdge = HudEdge.Bottom };
        // The check matters because a replaced window closing late must not clear the reference to
        // its successor.
        _floating = window; window.Closed += (_, _) => { if (_floating == window) _floating = null; };

        void Close() { if (window.IsVisible) window.Close(); }
        toast.CloseRequested += (_, _) => Close();
        Arm(toast, hasAction: action is not null, close: Close);

        var monitor = HudScreens.MonitorFromCursor();
        // The placement is passed as a callback, so it runs when the window is presented.
        window.Present(() => window.PlaceOnMonitor(monitor, HudAnchor.BottomRight, 12), 0);
        Announce(toast);
    }

    /// <summary>Builds the toast with its optional action button and closed notification.</summary>
    private static Toast Make(string title, string? message, BannerKind kind,
                              string? actionTitle, Action? action, Action? closed, bool hud)
    {
        var toast = new Toast { Kind = kind, Title = title, Message = message,
                                Margin = new Thickness(0, 8, 0, 0) };
        if (closed is not null)
        {
            // The flag is captured per toast, so each toast reports closing at most once.
            var notified = false;
            toast.Unloaded += (_, _) =>
            {
                if (notified) return;   // The toast may leave the tree more than once; report it once.
                notified = true;
                closed();
            };
        }
        if (hud)
        {
            toast.Style = (Style)Application.Current.FindResource("Gartetix.Hud.Toast");
            toast.Margin = new Thickness(0);
        }
        if (actionTitle is not null && action is not null)
        {
            var btn = new System.Windows.Controls.Button { Content = actionTitle };
            btn.Style = (Style)Application.Current.FindResource(hud ? "Gartetix.Hud.Button.Outline" : "Gartetix.Button.Outline");
            if (hud) btn.Height = 28;
            else Ds.SetSize(btn, DsSize.Xs);
            btn.Click += (_, _) =>
            {
                // The close request is raised before the action runs, so the toast goes even if
                // the action throws.
                toast.RaiseEvent(new RoutedEventArgs(Toast.CloseRequestedEvent, toast));
                action();
            };
            toast.Content = btn;
        }
        return toast;
    }

    /// <summary>Closes the toast once its duration has passed; hovering pauses the timer and leaving
    /// restarts it.</summary>
    private static void Arm(Toast toast, bool hasAction, Action close)
    {
        var timer = new DispatcherTimer { Interval = hasAction ? DurationWithAction : Duration };
        // Stopping first keeps the callback from firing twice.
        timer.Tick += (_, _) => { timer.Stop(); close(); };
        toast.MouseEnter += (_, _) => timer.Stop();
        // Leaving restarts the full interval rather than resuming from where it paused.
        toast.MouseLeave += (_, _) => timer.Start();
        toast.CloseRequested += (_, _) => { timer.Stop(); };
        toast.Unloaded += (_, _) => timer.Stop();
        timer.Start();
    }

    /// <summary>Raises a UIA notification so that screen readers announce the toast.</summary>
    private static void Announce(Toast toast)
    {
        var text = string.Join(" ", new[] { toast.Title, toast.Message }.Where(s => !string.IsNullOrEmpty(s)));
        // Loaded priority waits until the toast is in the tree and laid out, so a peer can be
        // found or created for it.
        toast.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            try
            {
                var peer = UIElementAutomationPeer.FromElement(toast)
                    ?? UIElementAutomationPeer.CreatePeerForElement(toast);
                // ImportantMostRecent lets a newer toast replace a pending announcement instead of
                // queueing behind it.
                peer?.RaiseNotificationEvent(AutomationNotificationKind.Other,
                    AutomationNotificationProcessing.ImportantMostRecent, text, "GartetixToast");
            }
            catch (Exception ex)
            {
                Logger.Debug("[TOAST] Narrator notification failed: " + ex.Message);
            }
        });
    }

    /// <summary>Adorner that stacks toasts at the bottom centre of the adorned element without
    /// touching its logical tree; beyond the maximum the oldest toast is removed.</summary>
    private sealed class ToastStackAdorner : Adorner
    {
        private readonly VisualCollection _visuals;
        private readonly Grid _host = new();
        private readonly StackPanel _stack = new()
        { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
          Margin = new Thickness(16) };

        public ToastStackAdorner(UIElement adorned) : base(adorned)
        {
            _host.Children.Add(_stack);
            // The adorner's only visual child is the grid; toasts are children of the stack inside
            // it.
            _visuals = new VisualCollection(this) { _host };
        }

        public void Add(Toast toast, int max)
        {
            _stack.Children.Add(toast);
            while (_stack.Children.Count > max) _stack.Children.RemoveAt(0);   // oldest first
        }
        public void Remove(Toast toast) => _stack.Children.Remove(toast);

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];
        /// <summary>
        /// Measures to the adorned element's full size so the stack can align to its bottom centre.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) { _host.Measure(AdornedElement.RenderSize); return AdornedElement.RenderSize; }
        protected override Size ArrangeOverride(Size finalSize) { _host.Arrange(new Rect(AdornedElement.RenderSize)); return finalSize; }
    }
}
