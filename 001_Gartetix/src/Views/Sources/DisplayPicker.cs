/*
 * Opens a context menu of all monitors under an anchor and checks the current target. It previews
 * a monitor through the shared DisplayHighlight on hover or focus, but only when there is more
 * than one. A click remembers the display, calls onPick, then flashes it. On close, the highlight
 * is cleared unless a flash is pending, so the flash's own timer ends it. The menu is returned
 * already open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Gartetix.Core.Models.WindowManagement;
using Gartetix.Features.Recording;
using Gartetix.Localization;
using Gartetix.Services.WindowManagement;

namespace Gartetix.Views.Sources;

/// <summary>
/// "Full screen" display menu: one item per monitor with a check on the current
/// target, previewed on hover or focus and flashed when picked. Choosing calls
/// <see cref="RecordingTargetPreference.RememberDisplay"/>.
/// </summary>
public static class DisplayPicker
{
    /// <summary>Opens the menu under <paramref name="anchor"/>; calls
    /// <paramref name="onPick"/> with the chosen display.</summary>
    public static ContextMenu Open(
        FrameworkElement anchor,
        DisplayInfo? selected,
        Action<DisplayInfo> onPick)
    {
        // Enumerated once. Its Count feeds the detail text and decides whether highlighting is
        // used.
        List<DisplayInfo> displays = Displays.All();

        ContextMenu menu = new()
        {
            Style = (Style)Application.Current.FindResource("Gartetix.ContextMenu"),
            MinWidth = 260,
            FlowDirection = Loc.FlowDirection
        };

        foreach (DisplayInfo display in displays)
        {
            MenuItem item = new()
            {
                Header = Displays.Name(display),
                InputGestureText = Displays.Detail(display, displays.Count),
                IsChecked = selected is not null &&
                            Displays.StableId(selected) == Displays.StableId(display)
            };
            AutomationProperties.SetName(item, Gartetix.Localization.S.Common_NameAndDetail(
                Displays.Name(display), Displays.Detail(display, displays.Count)));

            // With a single monitor no outline is shown, because there is nothing to tell apart.
            if (displays.Count > 1)
            {
                item.MouseEnter += (_, _) => DisplayHighlight.Shared.Show(display);
                item.GotKeyboardFocus += (_, _) => DisplayHighlight.Shared.Show(display);
            }
            // Order matters: the preference is stored before onPick runs, and the flash starts
            // afterwards, so it replaces any hover preview.
            item.Click += (_, _) =>
            {
                RecordingTargetPreference.RememberDisplay(display);
                onPick(display);
                if (displays.Count > 1)
                {
                    DisplayHighlight.Shared.Flash(display);
                }
            };
            menu.Items.Add(item);
        }

        // The menu closes right after a click starts Flash. ClearUnlessFlashing leaves that
        // highlight up until its 1200 ms timer ends.
        menu.Closed += (_, _) => DisplayHighlight.Shared.ClearUnlessFlashing();
        menu.PlacementTarget = anchor;
        menu.Placement = PlacementMode.Bottom;
        menu.VerticalOffset = 4;
        menu.IsOpen = true;
        return menu;
    }
}
