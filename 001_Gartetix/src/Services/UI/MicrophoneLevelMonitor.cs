using System.Windows;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Gartetix.Services.UI;

/// <summary>
/// Reports the level of one microphone so a meter can show that it is hearing you.
/// </summary>
/// <remarks>
/// For the settings page and the pre-record check, so the person can see which microphone
/// was chosen before recording. An input device can be captured by several applications
/// at once, so this does not take the microphone from whoever is speaking.
/// </remarks>
public sealed class MicrophoneLevelMonitor : IDisposable
{
    private WasapiCapture? _capture;
    private MMDevice? _device;
    private float _peak;
    private double _smoothed;
    private DateTime _lastReport;
    private Action<double>? _onLevel;

    /// <summary>Start listening to a device. Replaces any device already being listened to.</summary>
    public void Start(string winRtDeviceId, Action<double> onLevel)
    {
        // Stop first, so a previous device is released even if the new id is empty or cannot be
        // found.
        Stop();
        if (string.IsNullOrWhiteSpace(winRtDeviceId))
        {
            return;
        }
        // Set before capture starts, so the first buffers have somewhere to report.
        _onLevel = onLevel;
        try
        {
            var enumerator = new MMDeviceEnumerator();
            _device = FindDevice(enumerator, winRtDeviceId);
            if (_device is null)
            {
                Gartetix.Utilities.Logger.Debug("[MIC_LEVEL] Microphone not found for metering");
                return;
            }
            // Event-driven capture with a 50 ms buffer, in step with the 50 ms report gate below.
            _capture = new WasapiCapture(_device, true, 50);
            _capture.DataAvailable += OnData;
            _capture.StartRecording();
        }
        catch (Exception ex)
        {
            // A meter that cannot start is a meter with no needle, nothing more.
            Gartetix.Utilities.Logger.Debug("[MIC_LEVEL] Metering unavailable: {Message}", ex.Message);
            // Releases the device too, if it was found before the failure.
            Stop();
        }
    }

    public void Stop()
    {
        var capture = _capture;
        // Cleared before stopping, so a callback still in flight sees null and returns.
        _capture = null;
        _onLevel = null;
        if (capture is not null)
        {
            capture.DataAvailable -= OnData;
            try { capture.StopRecording(); } catch { }
            try { capture.Dispose(); } catch { }
        }
        _device?.Dispose();
        _device = null;
        _smoothed = 0;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Local copy, because Stop can clear the field from another thread mid-callback.
        var capture = _capture;
        if (capture is null)
        {
            return;
        }
        var format = capture.WaveFormat;
        float peak = 0;
        // Any other format leaves peak at 0, so the meter just sinks to empty.
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            // The bound skips a partial sample at the end of the buffer.
            for (var i = 0; i + 3 < e.BytesRecorded; i += 4)
            {
                var v = Math.Abs(BitConverter.ToSingle(e.Buffer, i));
                if (v > peak) peak = v;
            }
        }
        else if (format.BitsPerSample == 16)
        {
            for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                var v = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f);
                if (v > peak) peak = v;
            }
        }
        // Peaks accumulate across buffers until the next report, so a short spike between reports
        // is not lost.
        _peak = Math.Max(_peak, peak);

        var now = DateTime.UtcNow;
        if (now - _lastReport < TimeSpan.FromMilliseconds(50))
        {
            return;
        }
        _lastReport = now;
        // dBFS, floored at -50. A near-constant stream at -60 dBFS reads as dead.
        var db = 20.0 * Math.Log10(Math.Max(_peak, 1e-5));
        // Peak 0.1 gives -20 dB and a level of 0.6; -50 dB or lower gives 0, full scale gives 1.
        var level = Math.Clamp((db + 50.0) / 50.0, 0, 1);
        // Rises at once and falls gradually: from 0.6 into silence it reads 0.42, then 0.294.
        _smoothed = level > _smoothed ? level : _smoothed * 0.7 + level * 0.3;
        _peak = 0;
        // Captured now, so a later buffer or Stop does not change what this post delivers.
        var report = _onLevel;
        var value = _smoothed;
        Application.Current?.Dispatcher.BeginInvoke(new Action(() => report?.Invoke(value)));
    }

    private static MMDevice? FindDevice(MMDeviceEnumerator enumerator, string winRtId)
    {
        // Pulls the endpoint id embedded in the WinRT device id; an id without one finds no
        // device.
        var match = System.Text.RegularExpressions.Regex.Match(
            winRtId, @"\{0\.0\.1\.[0-9A-Fa-f]+\}\.\{[0-9A-Fa-f\-]+\}");
        if (match.Success)
        {
            // A lookup that throws counts as not found.
            try { return enumerator.GetDevice(match.Value); } catch { }
        }
        return null;
    }

    public void Dispose() => Stop();
}
