namespace Gartetix.Views.Recording;

/// <summary>
/// One row the recording bar shows above its controls: a problem the recording ran into, with up
/// to three button labels. The id names the row, so the controller can replace or remove it; the
/// id "capture" is the interruption card.
/// </summary>
public sealed record BarIssue(
    string Id,
    BarIssueKind Kind,
    string Title,
    string? Detail = null,
    string? Primary = null,
    string? Secondary = null,
    string? Tertiary = null);

/// <summary>The tone of an issue row.</summary>
public enum BarIssueKind
{
    Info,
    Warning,
    Error
}

/// <summary>Which of an issue row's buttons was pressed.</summary>
public enum BarIssueButton
{
    Primary,
    Secondary,
    Tertiary
}

/// <summary>What the bar is asking the user to confirm.</summary>
public enum BarConfirmation
{
    Restart,
    Delete
}

/// <summary>What the countdown window is showing.</summary>
public enum CountdownPhase
{
    Counting,
    Preparing,
    Failed
}
