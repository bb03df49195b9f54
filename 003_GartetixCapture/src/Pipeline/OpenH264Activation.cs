using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Gartetix.Utilities;

namespace Gartetix.Capture.Pipeline;

/// <summary>
/// Loads Cisco's OpenH264 library and the GStreamer plugin that wraps it, and checks that the daemon
/// can actually use it.
/// </summary>
[SupportedOSPlatform("linux")]
public static class OpenH264Activation
{
    /// <summary>
    /// Registers the plugin and checks that openh264enc resolves. Returns false with the loader's
    /// reason when the codec isn't installed.
    /// </summary>
    public static bool Activate(string libraryPath, string pluginPath, out string? error)
    {
        if (!GstRuntime.TryInitialize(out error))
            return false;

        try
        {
            // The library is loaded before the plugin, so it is already in the process when the
            // plugin loads.
            NativeLibrary.Load(libraryPath);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
        {
            error = ex.Message;
            return false;
        }

        var plugin = NativeGst.gst_plugin_load_file(pluginPath, out var loadError);
        if (plugin == 0)
        {
            // GError is {guint32 domain; gint code; gchar* message}, so message sits at offset 4 +
            // 4 = 8.
            error = loadError != 0 ? Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(loadError, 8)) : "not loaded";
            // The GError is freed only when one was returned.
            if (loadError != 0) NativeGst.g_error_free(loadError);
            return false;
        }

        // The registry keeps its own reference to the plugin.
        NativeGst.gst_object_unref(plugin);

        // A plugin that loads still may not register the element, so the registry is checked.
        if (!GstElements.Exists("openh264enc"))
        {
            error = "the plugin loaded without openh264enc";
            return false;
        }

        Logger.Info("[CODEC] openh264enc uses Cisco's library {Library}", libraryPath);
        return true;
    }
}
