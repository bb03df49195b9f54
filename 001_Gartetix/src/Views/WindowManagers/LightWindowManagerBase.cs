using System.Windows;

using Gartetix.Utilities;

namespace Gartetix.Views.WindowManagers;

/// <summary>
/// Window manager that owns one window instance, marshals show / close onto the UI thread,
/// and replaces a window that was closed out from under it.
///
/// The managed windows take no view-model arguments - they own their own state, so there is
/// nothing to forward.
/// </summary>
public abstract class LightWindowManagerBase<TWindow> where TWindow : Window
{
    /// <summary>
    /// Guards _window, which the Closed handler, IsVisible and CurrentWindow read and clear.
    /// </summary>
    private readonly object _sync = new();
    private TWindow? _window;

    protected abstract TWindow CreateWindow();

    /// <summary>True while the managed window is loaded and visible.</summary>
    public bool IsVisible
    {
        get
        {
            lock (_sync)
            {
                // A window that is created but not yet loaded, or is hidden, counts as not
                // visible.
                return _window is { IsLoaded: true, IsVisible: true };
            }
        }
    }

    /// <summary>Raised on the UI thread right after a new window is shown - focus, animation kickoff.</summary>
    protected virtual void OnWindowShown(TWindow window)
    {
    }

    /// <summary>Raised on the UI thread after the managed window closes.</summary>
    protected virtual void OnWindowClosed()
    {
    }

    public void Show()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Invoke blocks, so the window is up when Show returns to a background caller.
            dispatcher.Invoke(Show);
            return;
        }

        try
        {
            lock (_sync)
            {
                // A loaded window is reused and brought forward. A closed one has already cleared
                // _window, so a new one is built.
                if (_window is { IsLoaded: true })
                {
                    _window.Show();
                    _window.Activate();
                    _window.Focus();
                    return;
                }

                _window = CreateWindow();
                // The field is cleared before OnWindowClosed runs, so an override that calls Show
                // gets a fresh window.
                _window.Closed += (_, _) =>
                {
                    lock (_sync)
                    {
                        _window = null;
                    }

                    try
                    {
                        OnWindowClosed();
                    }
                    catch (Exception ex)
                    {
                        // A failing override is logged and not rethrown.
                        Logger.Warning("[" + GetType().Name + "] OnWindowClosed threw: " + ex.Message);
                    }
                };
                _window.Show();
                _window.Activate();
                _window.Focus();
            }

            // outside the lock
            try
            {
                // Only a newly created window reaches this point, because the reuse path returns
                // early.
                OnWindowShown(_window!);
            }
            catch (Exception ex)
            {
                Logger.Warning("[" + GetType().Name + "] OnWindowShown threw: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[" + GetType().Name + "] Failed to show window");
        }
    }

    /// <summary>Closes the managed window if one is open; a no-op once it is gone.</summary>
    public void Close()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(Close);
            return;
        }

        try
        {
            TWindow? window;

            lock (_sync)
            {
                window = _window;
                // Cleared before Close, so the Closed handler finds the field already null. A
                // second Close then does nothing.
                _window = null;
            }

            window?.Close();
        }
        catch (Exception ex)
        {
            Logger.Warning("[" + GetType().Name + "] Failed to close window: " + ex.Message);
        }
    }

    /// <summary>The managed window instance, if one is open.</summary>
    protected TWindow? CurrentWindow
    {
        get
        {
            lock (_sync)
            {
                return _window;
            }
        }
    }
}
