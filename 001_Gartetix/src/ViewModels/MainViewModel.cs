using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gartetix.Services.Recording;
using Gartetix.Core.Enums;
using Gartetix.Utilities;

namespace Gartetix.ViewModels;

/// <summary>
/// Represents an available audio input device for microphone selection
/// </summary>
public class MicrophoneDevice
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Represents an available video capture device for camera selection
/// </summary>
public class CameraDevice
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// ViewModel for the main application window
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IRecordingCoordinator _recordingCoordinator;
    private readonly IRecordingNotificationHub _notificationHub;
    
    [ObservableProperty]
    private bool isRecording;
    
    [ObservableProperty]
    private bool isPaused;
    
    /// <summary>
    /// Event raised when user requests to show the floating timer toolbar
    /// </summary>
    public event Action? OnShowFloatingToolbarRequested;

    /// <summary>
    /// Event raised when user requests to quit the application
    /// </summary>
    public event Action? OnQuitRequested;

    public MainViewModel(
        IRecordingCoordinator recordingCoordinator,
        IRecordingNotificationHub notificationHub)
    {
        _recordingCoordinator = recordingCoordinator;
        _notificationHub = notificationHub;
        
        // Subscribes for the object's lifetime; nothing here unsubscribes, so the hub keeps this
        // instance reachable.
        _notificationHub.StateChanged += OnRecordingStateChanged;
        // Reads the current state once so the flags are right even if recording began before this
        // view model existed.
        UpdateRecordingState();
    }
    
    private void UpdateRecordingState()
    {
        var state = _recordingCoordinator.State;
        // Exactly one of IsRecording and IsPaused can be true; any other state (idle, completing,
        // uploading) clears both.
        IsRecording = state == RecordingState.Recording;
        IsPaused = state == RecordingState.Paused;
    }
    
    private void OnRecordingStateChanged(object? sender, RecordingStateChangedEventArgs e)
    {
        UpdateRecordingState();
    }
    
    [RelayCommand]
    public void ShowFloatingToolbar()
    {
        Logger.Info("MainViewModel: Showing floating toolbar");
        // The view model only raises the request; the subscriber decides how the toolbar window is
        // shown. No subscriber means nothing happens.
        OnShowFloatingToolbarRequested?.Invoke();
    }

    [RelayCommand]
    public void Quit()
    {
        Logger.Info("MainViewModel: Quitting application");
        // Quitting is delegated to whoever listens; with no subscriber the command only logs.
        OnQuitRequested?.Invoke();
    }
}
