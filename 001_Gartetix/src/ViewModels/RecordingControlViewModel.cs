/*
 * Drives the recording control panel. A one-second DispatcherTimer counts elapsed seconds and
 * shows them as "m:ss". The pause, complete and cancel commands forward to the recording
 * coordinator. Coordinator state changes arrive through the notification hub and go to
 * UpdateState. Pausing stops ticking but keeps the count. Idle, completing and uploading states,
 * and a successful complete or cancel, stop the timer and reset the count to zero.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gartetix.Services.Recording;
using Gartetix.Core.Enums;
using Gartetix.Utilities;

namespace Gartetix.ViewModels;

/// <summary>
/// ViewModel for the recording control panel (pause, complete, cancel)
/// </summary>
public partial class RecordingControlViewModel : ObservableObject
{
    private readonly IRecordingCoordinator _recordingCoordinator;
    private readonly IRecordingNotificationHub _notificationHub;
    
    [ObservableProperty]
    private string _timerText = "0:00";
    
    [ObservableProperty]
    private bool _isPaused;
    
    [ObservableProperty]
    private bool _isCompleting;
    
    [ObservableProperty]
    private bool _isCanceling;
    
    private DispatcherTimer? _timer;
    private int _elapsedSeconds;

    public RecordingControlViewModel(
        IRecordingCoordinator recordingCoordinator,
        IRecordingNotificationHub notificationHub)
    {
        _recordingCoordinator = recordingCoordinator;
        _notificationHub = notificationHub;
        _notificationHub.StateChanged += OnRecordingStateChanged;
        
        // Start timer immediately if recording is already active
        if (_recordingCoordinator.IsRecording)
        {
            // Only the timer starts here. IsPaused stays false until the first state change or an
            // explicit UpdateState call.
            StartTimer();
        }
    }
    
    /// <summary>
    /// Re-reads the coordinator's state and starts or stops the timer accordingly
    /// </summary>
    public void UpdateState()
    {
        var state = _recordingCoordinator.State;
        // TogglePauseAsync relies on this flag to decide between resume and pause.
        IsPaused = state == RecordingState.Paused;
        
        if (state == RecordingState.Recording)
        {
            // StartTimer does nothing if a timer already exists, so repeated Recording
            // notifications neither add a second timer nor reset the count.
            StartTimer();
        }
        else if (state == RecordingState.Paused)
        {
            // Halt ticking but keep the elapsed count so resuming continues from it.
            _timer?.Stop();
            // Clearing the field lets StartTimer build a new timer on resume, while
            // _elapsedSeconds keeps its value.
            _timer = null;
        }
        else if (state == RecordingState.Idle || 
                 state == RecordingState.Completing || 
                 state == RecordingState.Uploading)
        {
            // Only these terminal states reset the timer and elapsed count.
            StopTimer();
        }
    }
    
    private void OnRecordingStateChanged(object? sender, RecordingStateChangedEventArgs e)
    {
        UpdateState();
    }
    
    private void StartTimer()
    {
        // This guard keeps at most one timer running at a time.
        if (_timer != null)
            return;
            
        // A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so
        // TimerText changes on that thread.
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        
        _timer.Tick += (s, e) =>
        {
            // The count goes up by one per tick rather than measuring wall-clock time, so ticks
            // delayed by a busy dispatcher make the display fall behind.
            _elapsedSeconds++;
            UpdateTimerText();
        };
        
        _timer.Start();
    }
    
    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
        _elapsedSeconds = 0;
        TimerText = "0:00";
    }
    
    private void UpdateTimerText()
    {
        // Example: 125 seconds gives "2:05". Minutes never roll over into hours, so 3725 seconds
        // gives "62:05".
        var minutes = _elapsedSeconds / 60;
        var seconds = _elapsedSeconds % 60;
        TimerText = $"{minutes}:{seconds:D2}";
    }
    
    [RelayCommand]
    public async Task TogglePauseAsync()
    {
        try
        {
            // Errors are logged and swallowed. IsPaused is not changed here and only updates
            // through hub notifications.
            if (IsPaused)
            {
                await _recordingCoordinator.ResumeRecordingAsync();
            }
            else
            {
                await _recordingCoordinator.PauseRecordingAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to toggle pause/resume");
        }
    }
    
    [RelayCommand]
    public async Task CompleteRecordingAsync()
    {
        // The flag stays set for the duration of the call so bindings can react, and the finally
        // block clears it even on failure.
        IsCompleting = true;
        try
        {
            await _recordingCoordinator.CompleteRecordingAsync();
            // The timer is reset only on success. If completion throws, the timer keeps running.
            StopTimer();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to complete recording");
        }
        finally
        {
            IsCompleting = false;
        }
    }
    
    [RelayCommand]
    public async Task CancelRecordingAsync()
    {
        IsCanceling = true;
        try
        {
            await _recordingCoordinator.CancelRecordingAsync();
            // As with completion, the timer resets only after a successful cancel.
            StopTimer();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to cancel recording");
        }
        finally
        {
            IsCanceling = false;
        }
    }
    
    public void Reset()
    {
        // Clears the count and the flags but leaves any running timer alone, so it keeps ticking
        // upward from zero.
        _elapsedSeconds = 0;
        TimerText = "0:00";
        IsPaused = false;
        IsCompleting = false;
        IsCanceling = false;
    }
}
