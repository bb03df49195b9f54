/*
 * Tells whether a pointer button event was a press or a release.
 */
namespace Gartetix.Capture.Events;

public enum PointerAction { Press, Release }
