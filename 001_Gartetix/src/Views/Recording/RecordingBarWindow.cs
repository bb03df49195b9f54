/*
 * Builds the two HUD windows of the recording bar. The bar window hosts a RecordingBarView for the
 * model, stays pinned to the bottom edge and never takes activation. The confirmation window asks
 * before deleting or restarting a recording: its title, message, action label and button style
 * follow model.Confirmation and are redrawn on every Changed event. Both buttons report back to
 * the model, and TakeKeyboard gives the dialog focus when it must answer keys.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;

namespace Gartetix.Views.Recording;

internal sealed class RecordingBarWindow : HudWindow
{
    public RecordingBarWindow(RecordingBarModel model)
    {
        Title = "Recording Controls";
        AutomationProperties.SetName(this, S.Bar_A11y_Group);
        SurfaceCornerRadius = 14;
        KeepEdge = HudEdge.Bottom;
        // The bar never activates, so clicking it does not take focus from the app being recorded.
        CanActivate = false;
        View = new RecordingBarView(model);
        HudContent = View;
    }

    public RecordingBarView View { get; }
}

internal sealed class RecordingBarConfirmWindow : HudWindow
{
    private readonly RecordingBarModel _model;
    private readonly TextBlock _title = HudParts.Text(null, "Gartetix.Hud.Text.Title");
    private readonly TextBlock _body = HudParts.Text(null, "Gartetix.Hud.Text.Caption");
    private readonly Button _keep;
    private readonly Button _confirm;

    public RecordingBarConfirmWindow(RecordingBarModel model)
    {
        _model = model;
        Title = "Recording Controls Confirm";
        AutomationProperties.SetName(this, S.Bar_A11y_ConfirmTitle);
        // Unlike the bar, this window can activate so it can receive Enter and Escape.
        CanActivate = true;
        IsMovableByBackground = false;

        _keep = HudParts.Button("Gartetix.Hud.Button.Outline",
            HudParts.WithKey(S.Bar_KeepRecording, "Enter", false), () => _model.OnDismissConfirmation());
        AutomationProperties.SetName(_keep, S.Bar_KeepRecording);
        // Being both default and cancel, Keep answers Enter and Escape alike, so neither key
        // confirms the destructive action.
        _keep.IsDefault = true;
        _keep.IsCancel = true;

        _confirm = HudParts.Button("Gartetix.Hud.Button.Destructive", S.Common_Delete, Confirm);
        _confirm.Margin = new Thickness(8, 0, 0, 0);

        var panel = new StackPanel { Width = 340, Margin = new Thickness(14) };
        _body.Margin = new Thickness(0, 3, 0, 0);
        panel.Children.Add(_title);
        panel.Children.Add(_body);
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        actions.Children.Add(_keep);
        actions.Children.Add(_confirm);
        panel.Children.Add(actions);
        HudContent = panel;

        _model.Changed += Update;
        // Unsubscribing on close stops the model from keeping a closed window alive and updating
        // it.
        Closed += (_, _) => _model.Changed -= Update;
        Update();
    }

    private void Confirm()
    {
        // Does nothing when no confirmation is pending.
        if (_model.Confirmation is { } confirmation) _model.OnConfirm(confirmation);
    }

    private void Update()
    {
        // Any value other than Restart, including none, shows the delete wording and destructive
        // style.
        var restart = _model.Confirmation == BarConfirmation.Restart;
        _title.Text = restart ? S.Bar_ConfirmRestart_Title : S.Common_ConfirmDelete_Title;
        _body.Text = restart ? S.Bar_ConfirmRestart_Message : S.Bar_ConfirmDelete_Message;
        _confirm.Content = restart ? S.Bar_ConfirmRestart_Action : S.Common_Delete;
        AutomationProperties.SetName(_confirm, (string)_confirm.Content);
        _confirm.Style = HudParts.Style(restart ? "Gartetix.Hud.Button.Outline" : "Gartetix.Hud.Button.Destructive");
        _confirm.Height = 30;
        _confirm.Padding = new Thickness(12, 0, 12, 0);
        // Both buttons are disabled while the model reports busy, so a choice cannot be sent
        // twice.
        _keep.IsEnabled = _confirm.IsEnabled = !_model.IsBusy;
        AutomationProperties.SetName(this, _title.Text);
    }

    public void TakeKeyboard()
    {
        // Activates first, then sets both logical and keyboard focus on Keep, so a key press goes
        // to the safe choice.
        Activate();
        _keep.Focus();
        System.Windows.Input.Keyboard.Focus(_keep);
    }
}
