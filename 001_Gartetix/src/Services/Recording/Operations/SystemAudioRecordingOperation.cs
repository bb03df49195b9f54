/*
 * Wraps an optional system-audio recorder so callers can drive each recording step without
 * checking whether system audio is captured. Prepare decides from the capture preference whether a
 * recorder exists. Each async step then forwards to that recorder or completes at once, and
 * StopAndFinalizeAsync yields null when there is none.
 */
using Gartetix.Services.Recording.SystemAudio;
using Gartetix.Services.Recording.Configuration;
using Gartetix.Utilities;
using System;
using System.Threading.Tasks;

namespace Gartetix.Services.Recording.Operations
{
    public sealed class SystemAudioRecordingOperation : IDisposable
    {
        private SystemAudioRecorder? _recorder;

        /// <summary>
        /// False when there is no recorder, and also when the recorder exists but reports itself
        /// disabled.
        /// </summary>
        public bool IsActive => _recorder?.IsEnabled == true;

        public void Prepare(string outputPath)
        {
            // With capture off, any recorder from an earlier Prepare is released.
            if (!RecordingCapturePreferences.ShouldCaptureSystemAudio)
            {
                _recorder?.Dispose();
                _recorder = null;
                return;
            }

            // The earlier recorder is disposed before it is replaced, so repeated Prepare calls
            // keep at most one alive.
            _recorder?.Dispose();
            _recorder = new SystemAudioRecorder(outputPath);
        }

        public Task StartAsync() => _recorder?.StartAsync() ?? Task.CompletedTask;

        public Task PauseAsync() => _recorder?.PauseAsync() ?? Task.CompletedTask;

        public Task ResumeAsync() => _recorder?.ResumeAsync() ?? Task.CompletedTask;

        public Task RestartAsync(string newOutputPath) => _recorder?.RestartAsync(newOutputPath) ?? Task.CompletedTask;

        public Task<string?> StopAndFinalizeAsync() => _recorder?.CompleteAsync() ?? Task.FromResult<string?>(null);

        public Task CancelAsync() => _recorder?.CancelAsync() ?? Task.CompletedTask;

        public void Dispose()
        {
            _recorder?.Dispose();
            _recorder = null;
        }
    }
}
