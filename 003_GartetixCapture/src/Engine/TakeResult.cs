namespace Gartetix.Capture.Engine;

/// <summary>What the take produced, on the success path.</summary>
public sealed record TakeResult(IReadOnlySet<TakeOutput> CleanOutputs, long? MicrophoneStartTicks)
{
    /// <summary>MainVideo present (SUCCESS) versus DEGRADED.</summary>
    public bool MainClean => CleanOutputs.Contains(TakeOutput.MainVideo);
}
