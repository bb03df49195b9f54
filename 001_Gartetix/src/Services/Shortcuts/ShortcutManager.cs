/*
 * Owns a hidden window that receives system-wide hotkey messages and maps them to recording
 * actions. Start creates the window and calls Reload, which drops every current registration and
 * registers the enabled bindings from Configuration.Shortcuts again. Reload also runs on every
 * settings change and whenever SetSuspended flips the suspended flag. When a hotkey fires, WndProc
 * looks its ID up in _registeredActions and starts HandleShortcutAsync, which lets only one action
 * run at a time. Start, Reload, SetSuspended and Dispose each hop to the dispatcher thread first
 * when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Gartetix.Core.Enums;
using Gartetix.Core.Models.Shortcuts;
using Gartetix.Services.Recording;
using Gartetix.Utilities;
using Gartetix.Views.Notes;

namespace Gartetix.Services.Shortcuts
{
    /// <summary>
    /// Registers the persisted <see cref="ShortcutBinding"/>s as global hotkeys (Win32 RegisterHotKey)
    /// and forwards them to the <see cref="RecordingManager"/>. Works regardless of which Gartetix
    /// window currently has focus — e.g. while the notes window or the browser has focus.
    /// </summary>
    public sealed class ShortcutManager : IDisposable
    {
        /// <summary>
        /// Each hotkey ID is this base plus the action's integer value, so an action with value 3
        /// registers as base + 3 and each action owns at most one ID.
        /// </summary>
        private const int HotkeyIdBase = 0xC1E0;

        private readonly RecordingManager _recordingManager;
        private HwndSource? _source;
        private bool _isStarted;
        private bool _isSuspended;
        /// <summary>
        /// Maps the IDs that RegisterHotKey accepted to their actions; it holds only live
        /// registrations, which is exactly what UnregisterAll releases.
        /// </summary>
        private readonly Dictionary<int, ShortcutAction> _registeredActions = new();
        /// <summary>
        /// Holds 0 when idle and 1 while HandleShortcutAsync is running; it is changed only through
        /// Interlocked.
        /// </summary>
        private int _handlingHotkey;

        public ShortcutManager(RecordingManager recordingManager)
        {
            _recordingManager = recordingManager;
        }

        public void Start()
        {
            // Without a running WPF application there is no dispatcher to host the window, so the
            // call does nothing.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return;
            }

            if (!dispatcher.CheckAccess())
            {
                // The HwndSource and its hook are created on the dispatcher thread, whose message
                // loop is the one that receives the hotkey messages.
                dispatcher.Invoke(Start);
                return;
            }

            // A second Start does not create a second window; it only re-registers the bindings.
            if (_isStarted)
            {
                Reload();
                return;
            }

            // A zero-size window with no style is never shown; it exists only as the target of the
            // hotkey registrations.
            var parameters = new HwndSourceParameters("GartetixShortcutHotkeySink")
            {
                Width = 0,
                Height = 0,
                WindowStyle = 0
            };
            _source = new HwndSource(parameters);
            _source.AddHook(WndProc);
            // Subscribing here lets later settings edits re-register the hotkeys without another
            // Start call.
            Configuration.SettingsChanged += Reload;
            _isStarted = true;

            Reload();
            Logger.Info("[SHORTCUTS] Shortcut manager started");
        }

        public void Reload()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return;
            }

            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(Reload);
                return;
            }

            // Before Start, or after Dispose, there is no window handle to register against, so
            // nothing happens.
            if (_source is null)
            {
                return;
            }

            // Every Reload starts from a clean slate, so bindings that were removed or changed in
            // settings lose their old registration.
            UnregisterAll();

            // Suspension still runs UnregisterAll above; this is how SetSuspended(true) releases
            // the keys.
            if (_isSuspended)
            {
                Logger.Info("[SHORTCUTS] Shortcut registration is suspended");
                return;
            }

            // Only the first enabled binding with a given modifiers-and-key pair is registered.
            // Later bindings with the same pair are logged and skipped, so the order in
            // Configuration.Shortcuts decides which one wins.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var binding in Configuration.Shortcuts.Where(s => s.IsEnabled && s.Key != Key.None))
            {
                var signature = $"{binding.Modifiers}:{binding.Key}";
                if (!seen.Add(signature))
                {
                    Logger.Warning("[SHORTCUTS] Skipping duplicate shortcut {Shortcut} for {Action}",
                        ShortcutFormatter.Format(binding.Key, binding.Modifiers), binding.Action);
                    continue;
                }

                var fsModifiers = ToNativeModifiers(binding.Modifiers);
                var virtualKey = KeyInterop.VirtualKeyFromKey(binding.Key);
                // A binding with no modifier flags, or with a key that has no virtual-key code, is
                // not registered.
                if (virtualKey <= 0 || fsModifiers == 0)
                {
                    Logger.Warning("[SHORTCUTS] Skipping invalid shortcut {Shortcut} for {Action}",
                        ShortcutFormatter.Format(binding.Key, binding.Modifiers), binding.Action);
                    continue;
                }

                var id = HotkeyIdBase + (int)binding.Action;
                // MOD_NOREPEAT: ignore auto-repeat while a key combo is held down.
                if (Win32Interop.RegisterHotKey(_source.Handle, id, fsModifiers | 0x4000, (uint)virtualKey))
                {
                    // Only successful registrations are recorded, so a combination that another
                    // program already holds leaves no entry and its action cannot fire.
                    _registeredActions[id] = binding.Action;
                    Logger.Info("[SHORTCUTS] Registered {Shortcut} for {Action}",
                        ShortcutFormatter.Format(binding.Key, binding.Modifiers), binding.Action);
                }
                else
                {
                    Logger.Warning("[SHORTCUTS] Could not register {Shortcut} for {Action}; it may already be used by another app (win32={Error})",
                        ShortcutFormatter.Format(binding.Key, binding.Modifiers), binding.Action, Marshal.GetLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Temporarily release all hotkeys, e.g. while the user is recording a new shortcut.
        /// </summary>
        public void SetSuspended(bool suspended)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return;
            }

            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => SetSuspended(suspended));
                return;
            }

            // Repeated calls with the same value skip the Reload.
            if (_isSuspended == suspended)
            {
                return;
            }

            _isSuspended = suspended;
            Reload();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int wmHotKey = 0x0312;
            // All other messages are left unhandled so they get default processing.
            if (msg != wmHotKey)
            {
                return IntPtr.Zero;
            }

            // Any hotkey message is marked handled, even one whose ID is not in the table.
            handled = true;
            var id = wParam.ToInt32();
            if (_registeredActions.TryGetValue(id, out var action))
            {
                // Fire-and-forget: the window procedure returns at once, and HandleShortcutAsync
                // catches and logs its own exceptions.
                _ = HandleShortcutAsync(action);
            }
            return IntPtr.Zero;
        }

        private async Task HandleShortcutAsync(ShortcutAction action)
        {
            // A press that arrives while an earlier action is still awaiting is dropped, not
            // queued. For example, Complete pressed while ConfirmAndCancelRecordingAsync is still
            // running is ignored.
            if (Interlocked.Exchange(ref _handlingHotkey, 1) == 1)
            {
                Logger.Debug("[SHORTCUTS] Ignoring {Action}; another shortcut is still running", action);
                return;
            }

            try
            {
                Logger.Info("[SHORTCUTS] Handling {Action}", action);
                // Recording actions only act in the Recording or Paused state; in any other state
                // the press is accepted but does nothing. WndProc calls this method directly, so
                // code up to the first await, including both toggle cases, runs on the UI thread.
                // Continuations after ConfigureAwait(false) may run elsewhere.
                switch (action)
                {
                    case ShortcutAction.PauseResumeRecording:
                        if (_recordingManager.State == RecordingState.Recording)
                        {
                            await _recordingManager.PauseRecordingAsync().ConfigureAwait(false);
                        }
                        else if (_recordingManager.State == RecordingState.Paused)
                        {
                            await _recordingManager.ResumeRecordingAsync().ConfigureAwait(false);
                        }
                        break;

                    case ShortcutAction.RestartRecording:
                        if (_recordingManager.State is RecordingState.Recording or RecordingState.Paused)
                        {
                            await _recordingManager.ConfirmAndRestartRecordingAsync().ConfigureAwait(false);
                        }
                        break;

                    case ShortcutAction.CancelRecording:
                        if (_recordingManager.State is RecordingState.Recording or RecordingState.Paused)
                        {
                            await _recordingManager.ConfirmAndCancelRecordingAsync().ConfigureAwait(false);
                        }
                        break;

                    case ShortcutAction.CompleteRecording:
                        if (_recordingManager.State is RecordingState.Recording or RecordingState.Paused)
                        {
                            await _recordingManager.CompleteRecordingAsync().ConfigureAwait(false);
                        }
                        break;

                    case ShortcutAction.ToggleSpeakerNotes:
                        NotesWindowManager.Shared.Toggle();
                        break;

                    case ShortcutAction.ToggleRecordingControls:
                        _recordingManager.ToggleRecordingControlBarVisibility();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[SHORTCUTS] Failed to handle shortcut {Action}", action);
            }
            finally
            {
                // The flag is reset in finally so that a failed action does not block every later
                // hotkey.
                Interlocked.Exchange(ref _handlingHotkey, 0);
            }
        }

        private void UnregisterAll()
        {
            if (_source is null)
            {
                _registeredActions.Clear();
                return;
            }

            // The loop iterates a copy of the IDs, and the map is cleared once after the loop.
            foreach (var id in _registeredActions.Keys.ToList())
            {
                Win32Interop.UnregisterHotKey(_source.Handle, id);
            }
            _registeredActions.Clear();
        }

        private static uint ToNativeModifiers(ModifierKeys modifiers)
        {
            // These are the Win32 MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN bits expected by
            // RegisterHotKey.
            const uint modAlt = 0x0001, modCtrl = 0x0002, modShift = 0x0004, modWin = 0x0008;
            uint result = 0;
            if (modifiers.HasFlag(ModifierKeys.Alt)) result |= modAlt;
            if (modifiers.HasFlag(ModifierKeys.Control)) result |= modCtrl;
            if (modifiers.HasFlag(ModifierKeys.Shift)) result |= modShift;
            if (modifiers.HasFlag(ModifierKeys.Windows)) result |= modWin;
            return result;
        }

        public void Dispose()
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, cleanup runs on the calling thread.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(Dispose);
                return;
            }

            Configuration.SettingsChanged -= Reload;
            UnregisterAll();
            _source?.RemoveHook(WndProc);
            _source?.Dispose();
            _source = null;
            // Clearing _source and _isStarted lets a later Start build a fresh window.
            _isStarted = false;
        }
    }
}
