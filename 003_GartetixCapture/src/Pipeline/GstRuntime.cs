using System.Runtime.Versioning;
using Gst;
using Gartetix.Utilities;
using GLib;

namespace Gartetix.Capture.Pipeline;

/// <summary>
/// Initializes GStreamer once per process and remembers why it failed, if it did.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class GstRuntime
{
    private static readonly object Sync = new();
    private static bool _initialized;
    private static string? _failure;

    /// <summary>
    /// Thread-safe; returns true once initialised, else false with the recorded reason.
    /// </summary>
    public static bool TryInitialize(out string? error)
    {
        lock (Sync)
        {
            // A failure is remembered: later calls return false with the same reason and never
            // retry.
            if (!_initialized && _failure is null)
            {
                try
                {
                    Gst.Module.Initialize();
                    var args = Array.Empty<string>();
                    Gst.Functions.Init(ref args);
                    NativeGst.Initialize();

                    // Runs the default main context on a background thread so that what is attached to it
                    // gets dispatched.
                    var main = MainLoop.New(null, false);
                    // Background thread, so the main loop never keeps the process alive; the null
                    // context means the default main context.
                    new Thread(() => main.Run()) { IsBackground = true, Name = "gartetix-glib-main" }.Start();

                    _initialized = true;
                    Logger.Info("[CAPTURE] GStreamer initialised");
                }
                catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or EntryPointNotFoundException or InvalidOperationException)
                {
                    _failure = ex.Message;
                    Logger.Error(ex, "[CAPTURE] GStreamer could not be loaded");
                }
            }

            // Null after a successful initialisation.
            error = _failure;
            return _initialized;
        }
    }

    /// <summary>
    /// Obtained anew on every access.
    /// </summary>
    public static Clock SystemClock => Gst.SystemClock.Obtain();

    /// <summary>
    /// Current time on the system clock in nanoseconds — the base_time a pipeline must be started with to
    /// join it.
    /// </summary>
    public static ulong Now() => (ulong)SystemClock.GetTime();
}
