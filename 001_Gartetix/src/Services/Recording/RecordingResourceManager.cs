/*
 * Tears down a recording's session data, temp files, system protections and on-screen UI through
 * one lazily created, process-wide instance. ForceCleanupWithCancellationAsync lifts protections
 * first, deletes the temp files keyed by the recording id, then clears the session's events and
 * sets it to Idle through CleanupRecordingResources. The two UI methods move to the WPF dispatcher
 * when called from another thread and close the overlays and the launcher; they differ only in
 * whether the recording bar is closed too. The forced session cleanup rethrows its failures, while
 * the plain cleanup and both UI paths log and swallow them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Gartetix.Core.Enums;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.SystemServices;
using Gartetix.Services.Storage;
using Gartetix.Services.UI;
using Gartetix.Utilities;
using Gartetix.Views.Recording;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Resource management helper for recording operations - ensures proper cleanup
    /// </summary>
    public class RecordingResourceManager
    {
        private static RecordingResourceManager? _instance;
        private static readonly object _lock = new();

        public static RecordingResourceManager Instance
        {
            get
            {
                // This is double-checked creation: the unlocked null test skips the lock once the
                // instance exists, and ??= inside the lock stops two racing first callers from
                // building two instances.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new RecordingResourceManager();
                    }
                }
                return _instance;
            }
        }

        private RecordingResourceManager()
        {
        }

        /// <summary>
        /// Clean up recording resources
        /// </summary>
        public void CleanupRecordingResources(RecordingSession session)
        {
            // A failure here is only logged, so the caller cannot tell whether the session
            // actually reached Idle.
            try
            {
                // Clean up events
                session.Events.Clear();

                // Reset session state
                session.State = RecordingState.Idle;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[RESOURCE_MANAGER] Error during cleanup");
            }
        }

        /// <summary>
        /// Force cleanup of recording resources with cancellation token support
        /// </summary>
        public Task ForceCleanupWithCancellationAsync(RecordingSession session)
        {
            Logger.Info("[RESOURCE_MANAGER] Force cleaning up with cancellation");

            // Protections are lifted before anything else, so a failure in a later step still
            // leaves them lifted.
            try
            {
                // EMERGENCY: Force restore all protections immediately
                SystemProtectionManager.Instance.ForceDisableProtections();

                // Clean up temporary files for this recording session
                if (!string.IsNullOrWhiteSpace(session.RecordingId))
                {
                    // This step is skipped when the id is null, empty or whitespace, because the
                    // temp files are keyed by that id.
                    TempFileManager.Instance.CleanupTempFilesForRecording(session.RecordingId);
                }

                // Recorders are managed by RecordingManager, not by session
                Logger.Info("[RESOURCE_MANAGER] Session cleanup - recorders managed by RecordingManager");

                // Clean up session resources
                CleanupRecordingResources(session);

                Logger.Success("[RESOURCE_MANAGER] Force cleanup completed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[RESOURCE_MANAGER] Error during force cleanup");
                // Unlike CleanupRecordingResources, errors here reach the caller; because the
                // method is not async, they are thrown synchronously at the call rather than as a
                // faulted Task.
                throw;
            }

            // All the work above is synchronous; the Task return only lets the method fit async
            // call sites.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Close recording UI elements on the UI thread
        /// </summary>
        public async Task CloseRecordingUIAsync()
        {
            try
            {
                Logger.Info("[RESOURCE_MANAGER] Closing recording UI elements");

                // Without a running WPF Application there is no dispatcher and nothing to close,
                // so the method returns quietly.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    return;
                }

                if (!dispatcher.CheckAccess())
                {
                    // InvokeAsync runs the async method on the UI thread and yields its Task; the
                    // outer await gets that Task, and the inner await waits for the closing to
                    // finish.
                    await (await dispatcher.InvokeAsync(CloseRecordingUIOnDispatcherAsync)).ConfigureAwait(false);
                    return;
                }

                await CloseRecordingUIOnDispatcherAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[RESOURCE_MANAGER] Error closing UI");
            }
        }

        private static async Task CloseRecordingUIOnDispatcherAsync()
        {
            // This runs on the dispatcher thread; the overlays close before the launcher and the
            // recording bar.
            await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
            SafeCloseLauncher();
            RecordingBarController.Shared.Close();
        }

        private static void SafeCloseLauncher()
        {
            try
            {
                App.CloseLauncher();
            }
            catch (InvalidOperationException ex)
            {
                // The launcher can already be tearing down - closing it again then throws.
                Logger.Warning("[RESOURCE_MANAGER] Launcher was already closing: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Close recording UI elements except RecordingControlBar before background processing
        /// </summary>
        public async Task CloseRecordingUIExceptBarAsync()
        {
            try
            {
                Logger.Info("[RESOURCE_MANAGER] Closing recording overlays (keeping control bar)");

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    return;
                }

                if (!dispatcher.CheckAccess())
                {
                    await (await dispatcher.InvokeAsync(CloseRecordingUIExceptBarOnDispatcherAsync)).ConfigureAwait(false);
                    return;
                }

                await CloseRecordingUIExceptBarOnDispatcherAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[RESOURCE_MANAGER] Error closing UI except bar");
            }
        }

        private static async Task CloseRecordingUIExceptBarOnDispatcherAsync()
        {
            await OverlayUtilityHelper.Instance.CloseAllOverlaysAsync(false);
            SafeCloseLauncher();
        }
    }
}
