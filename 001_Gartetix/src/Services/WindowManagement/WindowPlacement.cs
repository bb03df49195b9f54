namespace Gartetix.Services.WindowManagement;

/// <summary>
/// Where a window in the picker sits; Normal gets no tag.
/// </summary>
public enum WindowPlacement
{
    Normal,
    Minimised,
    OtherDesktop
}
