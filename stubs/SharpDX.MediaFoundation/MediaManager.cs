// Stand-in for SharpDX.MediaFoundation (not served by any registry), written over Media Foundation's
// COM interfaces for the program's calls only.
using NAudioMF = NAudio.MediaFoundation;

namespace SharpDX.MediaFoundation;

/// <summary>MFStartup / MFShutdown, through NAudio; MF counts the pairs itself.</summary>
public static class MediaManager
{
    // MFSTARTUP_FULL and MFSTARTUP_LITE (= MFSTARTUP_NOSOCKET), mfapi.h.
    private const int StartupFull = 0;
    private const int StartupLite = 1;

    public static void Startup(bool fullStartup) =>
        Native.Call(() =>
        {
            NAudioMF.MediaFoundationInterop.MFStartup(NAudioMF.MediaFoundationInterop.MF_VERSION, fullStartup ? StartupFull : StartupLite);
            return 0;
        });

    public static void Shutdown() =>
        Native.Call(() =>
        {
            NAudioMF.MediaFoundationInterop.MFShutdown();
            return 0;
        });
}
