using Gartetix.Utilities;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Gartetix.Services.SystemIntegration;

/// <summary>
/// The short beep that tells the user the recording has started (Settings → General → Play sounds).
/// The output device is opened once, at launch, so the first beep is not late.
/// </summary>
public sealed class StartupSoundPlayer : IDisposable
{
    public static StartupSoundPlayer Instance { get; } = new();

    private readonly WaveOutEvent? _output;

    private StartupSoundPlayer()
    {
        try { _output = new WaveOutEvent(); }
        catch (Exception ex) { Logger.Warning(ex, "[SOUND] No audio output for the start beep"); }
    }

    public void PlayStartBeep()
    {
        if (_output is null || !Configuration.RecordingStartBeepEnabled) return;
        try
        {
            _output.Stop();
            var tone = new SignalGenerator(44100, 1) { Frequency = 880, Gain = 0.2, Type = SignalGeneratorType.Sin }
                .Take(TimeSpan.FromMilliseconds(150));
            _output.Init(tone);
            _output.Play();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "[SOUND] Start beep failed");
        }
    }

    public void Dispose() => _output?.Dispose();
}
