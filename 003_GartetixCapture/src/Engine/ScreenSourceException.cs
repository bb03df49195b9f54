namespace Gartetix.Capture.Engine;

using System;

/// <summary>
/// Thrown for every reason a usable screen stream cannot be obtained.
///
/// <para>
/// Carries <see cref="CancelledByUser"/> so the caller can tell a user's decline from a failure.
/// </para>
/// </summary>
public sealed class ScreenSourceException(bool cancelledByUser, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// True when the exception is the user's own answer rather than a failure.
    /// </summary>
    public bool CancelledByUser { get; } = cancelledByUser;
}
