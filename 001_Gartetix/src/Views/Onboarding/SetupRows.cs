/*
 * Builds the rows that onboarding and setup guidance show. PrivacyRow turns a camera or microphone
 * permission state into a status icon, a caption and an accessory, and passes them to Row. Row
 * lays out a status well, a title line with an optional badge, an optional caption and the
 * accessory, then wraps the result in the shared HUD row chrome. SignInCopy supplies the host name
 * shown on the web sign-in screen.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Views.Permissions;
using Gartetix.Views.Settings;

namespace Gartetix.Views.Onboarding;

/// <summary>
/// Only the host part of Configuration.WebAppUrl is returned, so the scheme, port and path are
/// dropped; a relative URL also takes the fallback.
/// </summary>
public static class SignInCopy
{
    /// <summary>Account host for the in-window web sign-in screen. Falls back to the app name.</summary>
    public static string WebHost =>
        Uri.TryCreate(Configuration.WebAppUrl, UriKind.Absolute, out var uri) ? uri.Host : "Gartetix";
}

/// <summary>Row chrome shared by onboarding and setup guidance: status well, title and badge
/// line with optional caption, and an inline accessory.</summary>
public static class SetupRows
{
    /// <summary>
    /// Every permission row carries the Optional badge in outline tone; the microphone kind gets a
    /// microphone well, and any other kind gets a camera well.
    /// </summary>
    public static FrameworkElement PrivacyRow(PrivacyKind kind, PrivacyStatus status)
    {
        // Allowed shows the check, Checking shows the spinner, and any other status shows the
        // kind's own icon.
        var icon = status == PrivacyStatus.Allowed ? Icon.Done
            : status == PrivacyStatus.Checking ? Icon.Waiting : Icon.Todo;
        UIElement accessory;
        string detail;
        if (status == PrivacyStatus.Checking)
        {
            accessory = Ui.HudCaption(S.Setup_Checking, "Gartetix.Brush.Hud.Muted");
            detail = PrivacyAccess.Detail(kind);
        }
        else if (status == PrivacyStatus.Allowed)
        {
            accessory = Ui.HudText(S.Setup_Allowed, "Gartetix.Text.Label", "Gartetix.Brush.Hud.Ok");
            detail = PrivacyAccess.Detail(kind);
        }
        else
        {
            // When access is neither allowed nor being checked, the accessory is a button that
            // opens the Windows Settings page for this kind, and the caption says the access is
            // turned off.
            accessory = Ui.HudButton(S.Launcher_Banner_OpenSettings(S.Common_WindowsSettings),
                () => PrivacyAccess.OpenSettings(kind), "Gartetix.Hud.Button.Outline");
            detail = S.Setup_TurnedOff(S.Common_WindowsSettings);
        }

        var row = Row(icon, PrivacyAccess.Title(kind), detail,
            (S.Setup_Optional, BadgeTone.Outline), accessory,
            kind == PrivacyKind.Microphone ? DsIcon.Microphone : DsIcon.VideoCamera);
        // The accessible name joins the title, the spoken status and PrivacyAccess.Detail, and
        // that detail is used here whatever the status.
        AutomationProperties.SetName(row,
            S.Setup_A11y_PermissionOptional(PrivacyAccess.Title(kind), PrivacyAccess.Spoken(status), PrivacyAccess.Detail(kind)));
        return row;
    }

    /// <summary>
    /// These values select which status well Row draws.
    /// </summary>
    public enum Icon { Done, Waiting, Todo }

    public static FrameworkElement Row(Icon icon, string title, string? subtitle,
        (string Text, BadgeTone Tone)? badge, UIElement? accessory, DsIcon todoIcon = DsIcon.None)
    {
        FrameworkElement well;
        switch (icon)
        {
            case Icon.Done:
                var done = new HudWell { Icon = DsIcon.Check };
                done.SetResourceReference(Control.BackgroundProperty, "Gartetix.Brush.Hud.OkBg");
                done.SetResourceReference(Control.ForegroundProperty, "Gartetix.Brush.Hud.Ok");
                well = done;
                break;
            case Icon.Waiting:
                // The waiting well is a 28 by 28 rounded tile, the well width that the indent
                // comment below relies on, and it holds a spinner named for screen readers.
                var waiting = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(7),
                };
                waiting.SetResourceReference(Border.BackgroundProperty, "Gartetix.Brush.Hud.Seg");
                var spinner = new Spinner
                {
                    Style = Ui.Find("Gartetix.Hud.Spinner"),
                    Size = 14,
                    Thickness = 2,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                spinner.SetResourceReference(Spinner.ForegroundProperty, "Gartetix.Brush.Hud.Muted");
                AutomationProperties.SetName(spinner, S.SignIn_A11y_Waiting);
                waiting.Child = spinner;
                well = waiting;
                break;
            default:
                well = new HudWell { Icon = todoIcon };
                break;
        }
        // This 10-unit right margin is part of the text indent applied below.
        well.Margin = new Thickness(0, 0, 10, 0);
        well.VerticalAlignment = VerticalAlignment.Center;

        var titleText = Ui.HudTitle(title);
        // The title stays on one line; the WrapPanel moves the badge below the title when space
        // runs out.
        titleText.TextWrapping = TextWrapping.NoWrap;
        titleText.VerticalAlignment = VerticalAlignment.Center;

        var titleLine = new WrapPanel { Orientation = Orientation.Horizontal };
        titleLine.Children.Add(titleText);
        // The nullable tuple is deconstructed only when it has a value.
        if (badge is var (badgeText, badgeTone))
        {
            titleLine.Children.Add(new Badge
            {
                Style = Ui.Find("Gartetix.Hud.Badge"),
                Text = badgeText,
                Tone = badgeTone,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        middle.Children.Add(titleLine);
        if (!string.IsNullOrEmpty(subtitle))
        {
            var caption = Ui.HudCaption(subtitle, "Gartetix.Brush.Hud.Muted");
            caption.Margin = new Thickness(0, 2, 0, 0);
            middle.Children.Add(caption);
        }

        var content = new DockPanel();
        // The well docks left, and the text stack fills the remaining width.
        DockPanel.SetDock(well, Dock.Left);
        content.Children.Add(well);
        content.Children.Add(middle);

        // The indents equal the 28-pixel well plus its 10-pixel right margin, so text stays
        // aligned with the title when the accessory stacks below.
        return Ui.HudRowChrome(new AccessoryRow(titleLine, content, accessory)
        {
            Spacing = 12,
            StackedIndent = Ui.HudTextIndent,
            TitleIndent = Ui.HudTextIndent,
        });
    }
}
