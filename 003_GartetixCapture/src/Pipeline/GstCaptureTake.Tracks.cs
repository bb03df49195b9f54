/*
 * Reports the end of the screen video pipeline's stream as a CaptureStopped fault that names no
 * track.
 */
using Gartetix.Capture.Engine;

namespace Gartetix.Capture.Pipeline;

public sealed partial class GstCaptureTake
{
    private void OnVideoEos(GstPipelineRunner runner) => RaiseFault(new TakeFault(TakeFaultKind.CaptureStopped, null,
        "the screen stream ended"));
}
