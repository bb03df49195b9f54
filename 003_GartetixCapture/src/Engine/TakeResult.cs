namespace Gartetix.Capture.Engine;

/// <summary>What the take produced, on the success path (§6.7).</summary>
public sealed record TakeResult(IReadOnlySet<TakeOutput> CleanOutputs, long? MicrophoneStartTicks)
{
    /// <summary>MainVideo present (SUCCESS) versus DEGRADED (§3 SESS-1).</summary>
    public bool MainClean => CleanOutputs.Contains(TakeOutput.MainVideo);
}
