namespace Gartetix.Windows.Core.Exceptions;

/// <summary>
/// Error categories for recording operations
/// </summary>
public enum ErrorCategory
{
    Initialization,
    Permission,
    Configuration,
    Recording,
    Upload,
    API,
    Processing
}

/// <summary>
/// Rich error information for recording operations.
/// Provides user-friendly messages and recovery suggestions for all failure scenarios
/// </summary>
public class RecordingManagerError : Exception
{
    /// <summary>
    /// Error category for UI presentation and recovery logic
    /// </summary>
    public ErrorCategory Category { get; }

    /// <summary>
    /// Suggested action to resolve the error
    /// </summary>
    public string RecoverySuggestion { get; }

    /// <summary>
    /// Indicates if a permission request window should be shown
    /// </summary>
    public bool ShouldShowPermissionWindow { get; }

    /// <summary>
    /// Message goes to Exception.Message; the suggestion is separate text for the user.
    /// </summary>
    public RecordingManagerError(
        ErrorCategory category,
        string message,
        string recoverySuggestion,
        bool showPermissionWindow = false)
        : base(message)
    {
        Category = category;
        RecoverySuggestion = recoverySuggestion;
        ShouldShowPermissionWindow = showPermissionWindow;
    }

    /// <summary>
    /// Create initialization error
    /// </summary>
    public static RecordingManagerError InitializationFailed(string details) =>
        new RecordingManagerError(
            ErrorCategory.Initialization,
            $"Recording initialization failed: {details}",
            "Please try again. If the problem persists, restart the application.",
            showPermissionWindow: false
        );

    /// <summary>
    /// Create permission error
    /// </summary>
    public static RecordingManagerError PermissionDenied(string permissionType) =>
        new RecordingManagerError(
            ErrorCategory.Permission,
            $"{permissionType} permission is required",
            $"Please grant {permissionType} permission in Windows Settings.",
            showPermissionWindow: true
        );

    /// <summary>
    /// Create recording error
    /// </summary>
    public static RecordingManagerError RecordingFailed(string details) =>
        new RecordingManagerError(
            ErrorCategory.Recording,
            $"Recording failed: {details}",
            "Please check available disk space and permissions.",
            showPermissionWindow: false
        );

    /// <summary>
    /// Create upload error
    /// </summary>
    public static RecordingManagerError UploadFailed(string details) =>
        new RecordingManagerError(
            ErrorCategory.Upload,
            $"Upload failed: {details}",
            "Please check your internet connection and try again.",
            showPermissionWindow: false
        );

    /// <summary>
    /// Create GPU device-lost error - modal GPU apps (Photoshop, AutoCAD, games, hardware-accelerated video editors)
    /// can make Windows reset the graphics driver while a recording is in progress, invalidating the D3D11 device.
    /// </summary>
    public static RecordingManagerError GpuDeviceLost() =>
        new RecordingManagerError(
            ErrorCategory.Recording,
            "Windows reset the graphics driver while recording.",
            "Close GPU-intensive apps (Photoshop, games, video editors), update your graphics driver, " +
            "wait a few seconds, and start a new recording.",
            showPermissionWindow: false
        );

    /// <summary>
    /// Create API error
    /// </summary>
    public static RecordingManagerError FromAPIError(Exception apiError) =>
        new RecordingManagerError(
            ErrorCategory.API,
            $"API error: {apiError.Message}",
            "Please check your internet connection and try again.",
            showPermissionWindow: false
        );
}
