/*
 * Wraps an optional camera recorder so callers can start, pause, resume, restart, finish and
 * cancel without checking whether the camera is on. PrepareAsync must run first, and it creates
 * and initializes the recorder only when the camera preference is set. Every later call forwards
 * to that recorder or completes at once, and StopAndFinalizeAsync yields null when there is no
 * recorder.
 */
using Gartetix.Services.Recording.Camera;
using System;
using System.Threading.Tasks;

namespace Gartetix.Services.Recording.Operations
{
    public sealed class CameraRecordingOperation : IDisposable
    {
        private CameraRecorder? _recorder;

        public bool IsActive => _recorder?.IsEnabled ?? false;
        public string? OutputPath { get; private set; }

        public async Task PrepareAsync(string outputPath)
        {
            OutputPath = outputPath;

            // Dropping the previous recorder first lets PrepareAsync be called again for a new
            // take without leaving the old recorder open.
            _recorder?.Dispose();
            _recorder = null;

            if (!Gartetix.Utilities.RecordingCapturePreferences.IsCameraEnabled)
                return;

            _recorder = new CameraRecorder(outputPath);
            await _recorder.InitializeAsync().ConfigureAwait(false);
        }

        public Task StartAsync() => _recorder?.StartAsync() ?? Task.CompletedTask;

        public Task PauseAsync() => _recorder?.PauseAsync() ?? Task.CompletedTask;

        public Task ResumeAsync() => _recorder?.ResumeAsync() ?? Task.CompletedTask;

        public Task RestartAsync(string newOutputPath)
        {
            OutputPath = newOutputPath;
            return _recorder?.RestartAsync(newOutputPath) ?? Task.CompletedTask;
        }

        public Task<string?> StopAndFinalizeAsync() => _recorder?.CompleteAsync() ?? Task.FromResult<string?>(null);

        public Task CancelAsync() => _recorder?.CancelAsync() ?? Task.CompletedTask;

        public void Dispose()
        {
            _recorder?.Dispose();
            _recorder = null;
        }
    }
}
