using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Gartetix.Utilities;

namespace Gartetix.Views.Sources;

/// <summary>
/// Screen-reader announcements for transient picker state that has no focus
/// to speak it.
/// </summary>
internal static class Announcer
{
    /// <summary>Notification from <paramref name="from"/>'s peer; creates a peer
    /// when the element has none yet.</summary>
    public static void Say(UIElement? from, string? text)
    {
        // With no element or nothing to say, no event is raised.
        if (from is null || string.IsNullOrEmpty(text))
        {
            return;
        }
        // Any exception from the automation peer is logged and swallowed, so a failed announcement
        // never interrupts the picker.
        try
        {
            // An element no client has yet queried may have no peer; creating one lets the
            // notification still be raised.
            AutomationPeer? peer = UIElementAutomationPeer.FromElement(from)
                                   ?? UIElementAutomationPeer.CreatePeerForElement(from);
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent,
                text,
                "gartetix.sources");
        }
        catch (Exception ex)
        {
            Logger.Debug("[SOURCES] Announcement failed: {Error}", ex.Message);
        }
    }
}
