using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Gartetix.Views.Settings;

/// A content control that builds its content on a queued dispatcher item and follows model
/// changes only while it is in the tree.
public abstract class SettingsPane : ContentControl
{
    protected SettingsPane()
    {
        Focusable = false;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();

        // Content is built once at Send priority, ahead of queued layout and input, so the pane is
        // filled before its first measure even if Loaded has not fired yet.
        Dispatcher.BeginInvoke(new Action(Render), System.Windows.Threading.DispatcherPriority.Send);
    }

    protected abstract UIElement Build();

    /// Subscribe to model changes here.
    protected virtual void Attach() { }
    protected virtual void Detach() { }

    public void Render() => Content = Build();

    int _renderQueued;

    /// Rebuilds at background priority, coalescing a burst of model notifications into one build.
    protected void RenderLater()
    {
        // Only the first notification of a burst queues a build; later ones see the flag already
        // set and return.
        if (Interlocked.Exchange(ref _renderQueued, 1) == 1) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared before Render so a change raised during the build queues one
            // more rebuild instead of being lost.
            Interlocked.Exchange(ref _renderQueued, 0);
            Render();
        }));
    }
}
