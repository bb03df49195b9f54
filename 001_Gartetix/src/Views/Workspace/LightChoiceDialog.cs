using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using Gartetix.Utilities;
using Gartetix.UI.DesignSystem;
using Gartetix.Views.Settings;

namespace Gartetix.Views.Workspace;

/// <summary>
/// Asks a modal question and returns the chosen button's index. A quiet hud card, 440 px wide,
/// with the first button filled and the rest outlined.
///
/// It is synchronous - the caller blocks until the user picks - because every current use is a
/// confirmation that has to settle before the work it guards starts. ShowDialog pumps the
/// message loop, so nothing else freezes while asking.
/// </summary>
public sealed class LightChoiceDialog : DsWindow
{
    private const double CardWidth = 440;

    /// <summary>
    /// -1 means no button has been pressed yet.
    /// </summary>
    public int ChosenIndex { get; private set; } = -1;

    private LightChoiceDialog(string title, string message, IReadOnlyList<string> options, int cancelIndex)
    {
        Surface = DsWindowSurface.Hud;
        Title = title;
        Width = CardWidth;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        // Topmost, so the modal card stays above other windows while it blocks.
        Topmost = true;
        AutomationProperties.SetName(this, title);

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        var heading = Ui.HudText(title, "Gartetix.Text.DialogTitle", "Gartetix.Brush.Hud.Fg");
        heading.TextWrapping = TextWrapping.Wrap;
        heading.Margin = new Thickness(0, 0, 0, 6);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        panel.Children.Add(heading);

        var body = Ui.HudText(message, "Gartetix.Text.Body", "Gartetix.Brush.Hud.Muted");
        body.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(body);

        var buttons = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
        Button? first = null;
        for (var i = 0; i < options.Count; i++)
        {
            // A copy per pass, because the lambdas would otherwise all share the loop variable.
            var index = i;
            var button = Ui.HudButton(
                options[i],
                () =>
                {
                    ChosenIndex = index;
                    Close();
                },
                i == 0 ? "Gartetix.Hud.Button.Primary" : "Gartetix.Hud.Button.Outline",
                DsIcon.None);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0);

            if (i == 0)
            {
                // Enter presses the first option.
                button.IsDefault = true;
                first = button;
            }

            if (i == cancelIndex)
            {
                // Esc presses this button. A cancelIndex outside the options marks no button, but
                // the Closed handler below still answers cancelIndex.
                button.IsCancel = true;
            }

            buttons.Children.Add(button);
        }

        panel.Children.Add(buttons);
        Content = panel;

        // Closing without a choice - Esc, or the window going away - is the cancel answer,
        // so the guarded work does not start.
        Closed += (_, _) =>
        {
            if (ChosenIndex < 0)
            {
                ChosenIndex = cancelIndex;
            }
        };

        Loaded += (_, _) =>
        {
            try
            {
                // A failed activate or focus is ignored; the dialog still works without focus.
                Activate();
                first?.Focus();
            }
            catch
            {
            }
        };
    }

    /// <summary>
    /// Shows the dialog modally and returns the chosen index; a close without a choice
    /// answers <paramref name="cancelIndex"/>, exactly like pressing Esc.
    /// </summary>
    public static int Ask(string title, string message, IReadOnlyList<string> options, int cancelIndex)
    {
        try
        {
            var dialog = new LightChoiceDialog(title, message, options, cancelIndex);
            dialog.ShowDialog();
            // A negative index here still answers cancel, on top of what the Closed handler sets.
            return dialog.ChosenIndex < 0 ? cancelIndex : dialog.ChosenIndex;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[CHOICE_DIALOG] Failed to show dialog");
            // A dialog that cannot be shown answers cancel, so the guarded work does not start.
            return cancelIndex;
        }
    }
}
