/*
 * Builds the floating toolbar for area selection: a segmented tray of toggle chips, one per preset
 * size, then a divider and Cancel and Start buttons that carry Esc and Enter key hints. Every
 * click is handed to the caller's callbacks, and the view changes no selection itself. The caller
 * then reports the current selection and screen size through Update. Update checks the chip whose
 * size matches, restyles all chips, disables presets that do not fit the screen, and renames the
 * toolbar for screen readers. The _chips list, filled by the constructor, is the only state the
 * two share.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Gartetix.Services.WindowManagement;
using Gartetix.UI.DesignSystem;
using Size = System.Drawing.Size;

namespace Gartetix.Views.Sources;

/// <summary>
/// The floating area toolbar: preset chips on a segmented tray, then
/// Cancel/Start buttons with their Esc/Enter key hints.
/// </summary>
internal sealed class AreaToolbarView : Border
{
    /// <summary>
    /// Pairs each preset size with its chip, in preset order, so Update can compare sizes directly
    /// without parsing chip text.
    /// </summary>
    private readonly List<(Size size, System.Windows.Controls.Primitives.ToggleButton button)> _chips = [];

    public AreaToolbarView(
        IEnumerable<Size> presets,
        Action<Size> onPreset,
        Action onCancel,
        Action onStart)
    {
        StackPanel segments = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        Border segmentTray = new()
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(2),
            Child = segments
        };
        segmentTray.SetResourceReference(BackgroundProperty, "Gartetix.Brush.Hud.SegGroup");
        AutomationProperties.SetName(segmentTray, Gartetix.Localization.S.Area_SizePresets);

        foreach (Size preset in presets)
        {
            // Only the first chip gets a zero left margin, because segments.Children.Count is
            // still 0 when it is built; every later chip gets a 2px gap.
            System.Windows.Controls.Primitives.ToggleButton chip = new()
            {
                Content = SizeTexts.Of(preset.Width, preset.Height),
                Style = (Style)Application.Current.FindResource("Gartetix.Hud.Button.Ghost"),
                Height = 26,
                Padding = new Thickness(9, 0, 9, 0),
                FontSize = 12,
                Margin = new Thickness(segments.Children.Count == 0 ? 0 : 2, 0, 0, 0)
            };
            chip.SetValue(Ds.CornerRadiusProperty, new CornerRadius(7));
            // Tabular numerals give every digit the same width, so the size text does not jitter
            // between presets.
            Typography.SetNumeralAlignment(chip, FontNumeralAlignment.Tabular);
            // Forced left-to-right so the size text is not mirrored when a right-to-left flow
            // direction is inherited.
            chip.FlowDirection = FlowDirection.LeftToRight;
            // Each foreach iteration has its own preset variable, so each chip reports its own
            // size. A click toggles IsChecked locally, but the chip only matches the selection
            // again after the caller calls Update.
            chip.Click += (_, _) => onPreset(preset);
            segments.Children.Add(chip);
            _chips.Add((preset, chip));
        }

        Border vline = new()
        {
            Style = (Style)Application.Current.FindResource("Gartetix.Hud.VDivider"),
            Height = 18,
            Margin = new Thickness(4, 0, 4, 0)
        };
        System.Windows.Controls.Button cancel = new()
        {
            Style = (Style)Application.Current.FindResource("Gartetix.Hud.Button.Ghost"),
            Content = WithKey(Gartetix.Localization.S.Common_Cancel, "Esc", onPrimary: false),
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(12, 0, 8, 0)
        };
        // The Content is a panel holding the label and the key hint, so the plain label is set as
        // the automation name.
        AutomationProperties.SetName(cancel, Gartetix.Localization.S.Common_Cancel);
        cancel.Click += (_, _) => onCancel();
        System.Windows.Controls.Button start = new()
        {
            Style = (Style)Application.Current.FindResource("Gartetix.Hud.Button.Primary"),
            Content = WithKey(Gartetix.Localization.S.Launcher_Start, "Enter", onPrimary: true),
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(12, 0, 8, 0)
        };
        AutomationProperties.SetName(start, Gartetix.Localization.S.Launcher_Start);
        start.Click += (_, _) => onStart();

        StackPanel content = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Height = 44,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // The array order is the visual order: tray, divider, Cancel, Start.
        foreach (FrameworkElement element in new FrameworkElement[] { segmentTray, vline, cancel, start })
        {
            element.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            content.Children.Add(element);
        }

        Child = content;
        Padding = new Thickness(10, 0, 6, 0);
    }

    /// <summary>Label + trailing kbd hint side by side.</summary>
    private static StackPanel WithKey(string title, string key, bool onPrimary)
    {
        StackPanel panel = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = title, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        Kbd kbd = new()
        {
            Text = key,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Only the Start button's hint is recolored, to show against the primary background; the
        // Cancel hint keeps the Kbd defaults.
        if (onPrimary)
        {
            kbd.SetResourceReference(Control.BackgroundProperty, "Gartetix.Brush.Hud.KbdOnPrimary");
            kbd.SetResourceReference(Control.ForegroundProperty, "Gartetix.Brush.Hud.OnPrimary");
        }
        panel.Children.Add(kbd);
        return panel;
    }

    /// <summary>Mark the preset matching the selection size; clear the rest.</summary>
    public void Update(int width, int height, int screenWidth, int screenHeight)
    {
        // Example: a 1280×720 selection on a 1920×1080 screen checks the 1280×720 chip and
        // disables a 2560×1440 chip.
        foreach ((Size size, System.Windows.Controls.Primitives.ToggleButton button) in _chips)
        {
            // Both dimensions must match exactly; if no preset matches, every chip is unchecked
            // and muted.
            bool match = size.Width == width && size.Height == height;
            button.IsChecked = match;
            if (match)
            {
                button.SetResourceReference(Control.BackgroundProperty, "Gartetix.Brush.Hud.SegOn");
                button.SetResourceReference(Control.BorderBrushProperty, "Gartetix.Brush.Hud.ControlBorder");
                button.SetResourceReference(Control.ForegroundProperty, "Gartetix.Brush.Hud.Fg");
            }
            else
            {
                // ClearValue drops the local brushes so the ghost style's own background and
                // border apply again.
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.BorderBrushProperty);
                button.SetResourceReference(Control.ForegroundProperty, "Gartetix.Brush.Hud.Muted");
            }
            // Presets larger than the screen stay disabled.
            button.IsEnabled = size.Width <= screenWidth && size.Height <= screenHeight;
        }

        // The whole toolbar's automation name follows the selected size and is refreshed on every
        // call.
        AutomationProperties.SetName(this, Gartetix.Localization.S.Area_A11y_Selected(width, height));
    }
}
