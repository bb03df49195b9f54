/*
 * Hooks three process-wide exception sources up to the logger. Register should be called once,
 * since each call adds the handlers again.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;

namespace Gartetix.Windows.AppShell;

/// <summary>
/// Attaches application-wide exception handlers (WPF dispatcher, AppDomain, unobserved tasks).
/// </summary>
internal static class WpfGlobalExceptionRegistration
{
    public static void Register(System.Windows.Application app)
    {
        app.DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Logger.Error(e.Exception, "Unhandled exception occurred in WPF dispatcher");
        DsToasts.Show(S.Common_SomethingWrong, S.Toast_Unexpected_Message, BannerKind.Error);
        // Marking the exception handled keeps the application running after a UI-thread exception,
        // and the user sees a toast instead.
        e.Handled = true;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject can be any object, so a payload that is not an Exception gets a fixed
        // message. This event cannot stop the process from terminating; the handler only logs.
        if (e.ExceptionObject is Exception ex)
        {
            Logger.Error(ex, "Unhandled AppDomain exception");
        }
        else
        {
            Logger.Error("[APP] Unhandled AppDomain exception: non-Exception payload");
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Logger.Error(e.Exception, "Unobserved task exception");
        // SetObserved marks the task's exception as observed, so it is not escalated further.
        e.SetObserved();
    }
}
