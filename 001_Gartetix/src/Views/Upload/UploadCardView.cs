/*
 * Renders one upload as a WPF card whose whole content tree is rebuilt from its model on each
 * PropertyChanged. The one exception is Progress or Detail changes while uploading, which patch
 * the kept progress bar and text in place. Rebuild picks the confirm-delete prompt, the compact
 * Done row or a per-phase layout from BuildState. Small static helpers assemble those layouts from
 * styles looked up by key in the application resources. Buttons and menu entries only call model
 * request methods or set IsConfirmingDelete, so every visible change comes back through
 * OnModelChanged. A nested automation peer keeps the card exposed as one Group named by the model
 * title.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Gartetix.Localization;
using Gartetix.Services.Shortcuts;
using Gartetix.UI.DesignSystem;

namespace Gartetix.Views.Upload;

/// <summary>One upload's card: it builds itself from its
/// <see cref="UploadCardModel"/> and rebuilds when the phase changes. Every
/// action routes through a model request.</summary>
public sealed class UploadCardView : ContentControl
{
    // Model that drives this card; never null.
    private readonly UploadCardModel _model;

    // Bar and progress line that are patched in place while uploading.
    private ProgressBar? _progressBar;
    /// <summary>
    /// Text under the bar; it is reassigned together with _progressBar in Uploading() and cleared
    /// with it in Rebuild, so the fast path can rely on it being set whenever the bar is.
    /// </summary>
    private TextBlock? _progressLine;
    private TextBlock? _slowCaption;

    public UploadCardView(UploadCardModel model)
    {
        _model = model;
        // A resource reference rather than a one-time lookup, so the card width follows the
        // resource if it is replaced at runtime.
        SetResourceReference(WidthProperty, "Gartetix.Size.UploadCard");
        // The card itself takes no keyboard focus; Tab lands directly on the buttons inside the
        // current content.
        Focusable = false;
        IsTabStop = false;
        // Seeds the accessible name from the title; OnModelChanged refreshes it when Title
        // changes.
        AutomationProperties.SetName(this, model.Title);
        model.PropertyChanged += OnModelChanged;
        // Builds the initial content once the handler is attached, so the card shows the model's
        // current phase right away.
        Rebuild();
    }

    // The model this card renders.
    public UploadCardModel Model => _model;

    /// <summary>Raise a notification the screen reader announces without
    /// moving focus.</summary>
    public void Announce(string text)
    {
        // FromElement returns null if no peer has been created yet; CreatePeerForElement then
        // builds one through OnCreateAutomationPeer, which yields a CardPeer.
        var peer = UIElementAutomationPeer.FromElement(this)
                   ?? UIElementAutomationPeer.CreatePeerForElement(this);
        // ImportantMostRecent with the fixed activity id means a newer announcement from any card
        // supersedes a pending one instead of queuing behind it.
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.ImportantMostRecent,
            text,
            "Gartetix.Upload");
    }

    /// <summary>
    /// Supplies the stable peer described below in place of the default ContentControl peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new CardPeer(this);

    // Patch the progress widgets for progress updates, rebuild otherwise.
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Fast path only: the card must be in Uploading, not showing the delete prompt, and have a
        // built bar. For example, Progress moving from 0.40 to 0.55 mid-upload just updates the
        // bar value and the text line. Every other property, including Phase and IsSlow, falls
        // through to a full rebuild.
        if (_model.Phase == UploadCardPhase.Uploading
            && !_model.IsConfirmingDelete
            && _progressBar != null
            && e.PropertyName is "Progress" or "Detail")
        {
            _progressBar.Value = _model.Progress;
            // The null-forgiving operator relies on Uploading() always creating the line together
            // with the bar.
            _progressLine!.Text = UploadCardText.ProgressLine(_model.Progress, _model.Detail);
            return;
        }

        // Title is the only property that also feeds the accessible name, so it is refreshed here
        // before the rebuild.
        if (e.PropertyName == "Title")
            AutomationProperties.SetName(this, _model.Title);
        Rebuild();
    }

    // Build the content for the current phase.
    private void Rebuild()
    {
        // Dropping the references first keeps the fast path from patching elements of a discarded
        // tree; only Uploading() sets them again.
        _progressBar = null;
        _progressLine = null;
        _slowCaption = null;

        // Compact layout applies only to a finished upload; a compact card in any other phase uses
        // the full layout.
        var compact = _model.IsCompact
            && _model.Phase == UploadCardPhase.Done
            && !_model.IsConfirmingDelete;
        // The delete prompt overrides every phase, so confirming works the same from Done, Failed,
        // Kept or Rejected.
        var content = _model.IsConfirmingDelete
            ? ConfirmDelete()
            : compact ? CompactDone() : BuildState();
        // 16px horizontal, 14px vertical (compact 12/10); the close button
        // runs to the right edge, hence the smaller trailing 12px.
        content.Margin = compact
            ? new Thickness(16, 10, 12, 10)
            : new Thickness(16, 14, 12, 14);
        // Replacing Content discards the previous tree, including any event handlers attached to
        // its buttons.
        Content = content;
    }

    private FrameworkElement BuildState()
    {
        // Saving is handled before the switch because it shows a spinner beside the title instead
        // of a status mark and has no close button.
        if (_model.Phase == UploadCardPhase.Saving)
        {
            var savingRow = new StackPanel { Orientation = Orientation.Horizontal, MinHeight = 26 };
            var spinner = new Spinner
            {
                Size = 14, Thickness = 2, StopsWhenMotionReduced = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            spinner.SetResourceReference(Spinner.ForegroundProperty, "Gartetix.Brush.Hud.Muted");
            savingRow.Children.Add(spinner);
            savingRow.Children.Add(Title(S.Upload_Title_Saving));
            return Stack(10, savingRow, RecordingName());
        }

        // The final discard arm covers every remaining phase with the queued layout, with a clock
        // mark and a "queued" caption.
        return _model.Phase switch
        {
            UploadCardPhase.Uploading => Uploading(),
            UploadCardPhase.Done => Done(),
            UploadCardPhase.Paused => Problem(StatusTone.Warn, DsIcon.ExclamationMark,
                S.Upload_Title_Paused, Body(), S.Common_TryAgain),
            UploadCardPhase.Failed => Problem(StatusTone.Warn, DsIcon.ExclamationMark,
                S.Upload_Title_Failed, Body(), S.Common_TryAgain),
            UploadCardPhase.SignedOut => Problem(StatusTone.Info, DsIcon.InfoMark,
                S.Upload_Title_SignIn, S.Upload_Paused_Body, S.Common_SignIn),
            UploadCardPhase.Rejected => Rejected(),
            UploadCardPhase.Kept => Kept(),
            _ => Stack(10,
                Header(new StatusMark { Tone = StatusTone.Muted, Icon = DsIcon.Clock },
                    S.Upload_StackHeader, S.Upload_CloseTooltip),
                Stack(2, RecordingName(), Caption(S.Upload_Queued)))
        };
    }

    // Body copy, including the failure reason when one is known.
    private string Body() => string.IsNullOrEmpty(_model.Reason)
        ? S.Upload_Paused_Body
        : S.Upload_Paused_BodyWithReason(_model.Reason);

    // Uploading card: title row, hide button; progress bar with the readable
    // twin on one line; remaining caption; slow-upload and note captions.
    private FrameworkElement Uploading()
    {
        // A star column for the title and an auto column for the Hide button, so a long title
        // wraps instead of pushing the button off the card.
        var titleRow = new Grid { MinHeight = 26 };
        titleRow.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        var title = Title(S.Upload_Title_Uploading);
        titleRow.Children.Add(title);
        var hide = HudButton("Gartetix.Hud.Button.Ghost.Small", S.Upload_Hide);
        hide.ToolTip = S.Upload_HideTooltip;
        AutomationProperties.SetHelpText(hide, S.Upload_HideTooltip);
        // IsCancel lets Escape trigger Hide while the card is uploading.
        hide.IsCancel = true;
        hide.Click += (_, _) => _model.RequestHide();
        hide.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(hide, 1);
        titleRow.Children.Add(hide);

        // Range 0 to 1 means Progress is read as a fraction; a value of 0.25 fills a quarter of
        // the bar.
        _progressBar = new ProgressBar { Style = Find("Gartetix.Hud.Progress") };
        _progressBar.Minimum = 0;
        _progressBar.Maximum = 1;
        _progressBar.Value = _model.Progress;
        // The bar and the readable line below keep the same 4px inset.
        _progressBar.Margin = new Thickness(0, 0, 4, 0);
        AutomationProperties.SetName(_progressBar, S.Upload_A11y_Progress);

        // The same 4px right inset as the bar, so the readable line's right edge lines up with the
        // bar's.
        var progressRow = new Grid { Margin = new Thickness(0, 0, 4, 0) };
        progressRow.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        progressRow.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        _progressLine = Small(UploadCardText.ProgressLine(_model.Progress, _model.Detail));
        progressRow.Children.Add(_progressLine);
        // The destination takes the auto column and is capped at 170px, so the progress text keeps
        // most of the row and the destination trims with an ellipsis.
        if (!string.IsNullOrEmpty(_model.Destination))
        {
            var destination = Small(_model.Destination!);
            destination.Margin = new Thickness(8, 0, 0, 0);
            destination.MaxWidth = 170;
            Grid.SetColumn(destination, 1);
            progressRow.Children.Add(destination);
        }

        // Stack adds 10 to each later item's top margin; the bar's (0,0,4,0) becomes (0,10,4,0).
        var stack = Stack(10, titleRow, RecordingName(), _progressBar, progressRow);
        // The slow caption only appears at build time; a change to IsSlow is not a Progress or
        // Detail change, so it arrives through a full rebuild.
        if (_model.IsSlow)
        {
            _slowCaption = Caption(S.Upload_Progress_Slow, "Gartetix.Brush.Hud.Fg2");
            stack.Children.Add(Spaced(_slowCaption, 10));
        }
        if (!string.IsNullOrEmpty(_model.Note))
            stack.Children.Add(Spaced(Caption(_model.Note!, "Gartetix.Brush.Hud.Fg2"), 10));
        return stack;
    }

    // Done card: ok mark, open link button, optional row-level note.
    private FrameworkElement Done()
    {
        // Outcome lines sit 2px apart, tighter than the 10px between the card's main sections.
        var outcome = Stack(2,
            RecordingName(),
            Caption(_model.OpenedInBrowser
                ? S.Upload_Done_MessageOpened : S.Upload_Done_Message));
        if (!string.IsNullOrEmpty(_model.Note))
            outcome.Children.Add(Spaced(Caption(_model.Note!), 2));

        var stack = Stack(10,
            Header(new StatusMark { Tone = StatusTone.Ok, Icon = DsIcon.Check },
                S.Upload_Title_Uploaded, S.Common_Close),
            outcome);
        // Once the result has already been opened in the browser, the Open button is left out and
        // the caption says so instead.
        if (!_model.OpenedInBrowser)
        {
            var open = HudButton("Gartetix.Hud.Button.Primary", S.Upload_Done_Open,
                DsIcon.External);
            // IsDefault makes Enter run Open while this card's tree is active.
            open.IsDefault = true;
            open.Click += (_, _) => _model.RequestOpen();
            stack.Children.Add(Spaced(Row(open), 10));
        }
        return stack;
    }

    // Compact Done card: ok mark, "Uploaded · name", close button.
    private FrameworkElement CompactDone()
    {
        // Three columns: mark, a trimming text cell that takes the rest, and the close button
        // pinned to the trailing edge.
        var row = new Grid { MinHeight = 26 };
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        var mark = new StatusMark
        {
            Tone = StatusTone.Ok, Icon = DsIcon.Check,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        row.Children.Add(mark);
        var text = new TextBlock
        {
            Style = Find("Gartetix.Hud.Text.Body"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Two runs in one TextBlock, so the bold label and the muted name trim as a single line.
        text.Inlines.Add(new System.Windows.Documents.Run(S.Upload_Title_Uploaded)
        {
            FontWeight = FontWeights.SemiBold
        });
        var name = new System.Windows.Documents.Run(" · " + _model.Title);
        name.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty,
            "Gartetix.Brush.Hud.Muted");
        text.Inlines.Add(name);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        var close = CloseButton(S.Common_Close);
        Grid.SetColumn(close, 2);
        row.Children.Add(close);
        return row;
    }

    // Failure card: title, reason or illustrated copy, optional note,
    // [primary]  ···.
    private FrameworkElement Problem(StatusTone tone, DsIcon icon,
        string title, string body, string primary)
    {
        var outcome = Stack(2, RecordingName(), Caption(body));
        if (!string.IsNullOrEmpty(_model.Note))
            outcome.Children.Add(Spaced(Caption(_model.Note!), 2));
        var primaryButton = HudButton("Gartetix.Hud.Button.Primary", primary);
        primaryButton.IsDefault = true;
        // A non-null PrimaryDisabledReason disables the button, and the same string is shown as a
        // caption below the row.
        primaryButton.IsEnabled = _model.PrimaryDisabledReason == null;
        primaryButton.Click += (_, _) => _model.RequestPrimary();
        var stack = Stack(10,
            Header(new StatusMark { Tone = tone, Icon = icon }, title,
                S.Upload_CloseTooltip),
            outcome,
            Row(primaryButton, MoreButton(true, _model.CanDelete)));
        // A disabled action needs its explanation.
        if (_model.PrimaryDisabledReason != null)
            stack.Children.Add(Spaced(Caption(_model.PrimaryDisabledReason), 10));
        return stack;
    }

    // Rejected card: illustrated copy, Show files · Delete, and ···.
    private FrameworkElement Rejected()
    {
        var outcome = Stack(2, RecordingName(), Caption(Body()));
        if (!string.IsNullOrEmpty(_model.Note))
            outcome.Children.Add(Spaced(Caption(_model.Note!), 2));
        // LastChildFill is off so the action row keeps its natural width instead of stretching
        // between the docked edges.
        var tray = new DockPanel { LastChildFill = false };
        // Both flags false, so this menu holds only Copy details, since Show files and Delete
        // already have their own buttons.
        var more = MoreButton(false, false);
        DockPanel.SetDock(more, Dock.Right);
        tray.Children.Add(more);
        var actions = Row(ShowFilesButton(), DeleteButton());
        DockPanel.SetDock(actions, Dock.Left);
        tray.Children.Add(actions);
        return Stack(10,
            Header(new StatusMark { Tone = StatusTone.Warn, Icon = DsIcon.ExclamationMark },
                S.Upload_Title_Failed, S.Upload_CloseTooltip),
            outcome,
            tray);
    }

    // Kept card: "Not uploaded", both actions.
    private FrameworkElement Kept()
    {
        // A non-empty reason replaces the default closed copy entirely instead of being wrapped in
        // a template like Body().
        var reason = string.IsNullOrEmpty(_model.Reason) ? S.Upload_Kept_Closed : _model.Reason!;
        var outcome = Stack(2, RecordingName(), Caption(reason));
        if (!string.IsNullOrEmpty(_model.Note))
            outcome.Children.Add(Spaced(Caption(_model.Note!), 2));
        var upload = HudButton("Gartetix.Hud.Button.Primary", S.Upload_Upload, DsIcon.Upload);
        upload.IsDefault = true;
        upload.IsEnabled = _model.PrimaryDisabledReason == null;
        upload.Click += (_, _) => _model.RequestPrimary();
        var stack = Stack(10,
            Header(new StatusMark { Tone = StatusTone.Info, Icon = DsIcon.InfoMark },
                S.Upload_Title_Kept, S.Upload_CloseTooltip),
            outcome,
            Row(upload, ShowFilesButton(), DeleteButton()));
        // The explanation for a disabled Upload button is shown the same way as in Problem.
        if (_model.PrimaryDisabledReason != null)
            stack.Children.Add(Spaced(Caption(_model.PrimaryDisabledReason), 10));
        return stack;
    }

    // Confirm-delete state: cancel button and red delete button, no timer.
    private FrameworkElement ConfirmDelete()
    {
        var title = Title(S.Common_ConfirmDelete_Title);
        // Heading announcement when the card turns into the prompt.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        var question = Stack(3, title, Caption(S.Upload_ConfirmDelete_Message));
        var cancelLabel = new StackPanel { Orientation = Orientation.Horizontal };
        cancelLabel.Children.Add(new TextBlock
        {
            Text = S.Common_Cancel,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The key hint shows Enter because the Cancel button is the default, not Delete.
        cancelLabel.Children.Add(new Kbd
        {
            Text = ShortcutFormatter.Format(System.Windows.Input.Key.Enter, System.Windows.Input.ModifierKeys.None),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        var cancel = new Button
        {
            Style = Find("Gartetix.Hud.Button.Outline"),
            Content = cancelLabel,
            Padding = new Thickness(12, 0, 8, 0)
        };
        AutomationProperties.SetName(cancel, S.Common_Cancel);
        // Cancel is both default and cancel, so Enter and Escape both back out; deleting needs an
        // explicit click on Delete.
        cancel.IsDefault = true;
        cancel.IsCancel = true;
        // Cancel only clears the flag; the resulting rebuild is what restores the previous phase's
        // layout.
        cancel.Click += (_, _) => _model.IsConfirmingDelete = false;
        var delete = HudButton("Gartetix.Hud.Button.Destructive", S.Common_Delete);
        delete.Click += (_, _) => _model.ConfirmDelete();
        var actions = Row(cancel, delete);
        // Right-align the natural-width pair in the stretched stack.
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        // The prompt uses 12px between question and actions, slightly more than the 10px of the
        // phase cards.
        return Stack(12, question, actions);
    }

    // Header row: mark, title, close button.
    // In the RTL build the mark and close button switch corners like any
    // mirrored composite.
    private FrameworkElement Header(FrameworkElement mark, string title, string closeLabel)
    {
        // Same three-column layout as CompactDone: auto mark, star title, auto close button.
        var row = new Grid { MinHeight = 26 };
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(mark);
        var heading = Title(title);
        // Each phase title is a level-1 heading, matching the prompt title in ConfirmDelete.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        Grid.SetColumn(heading, 1);
        row.Children.Add(heading);
        var close = CloseButton(closeLabel);
        close.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(close, 2);
        row.Children.Add(close);
        return row;
    }

    // Close (hide) icon button.
    private Button CloseButton(string label)
    {
        // Every close button hides the card through the model rather than removing it from its
        // parent.
        var button = new Button { Style = Find("Gartetix.Hud.IconButton.Small") };
        button.VerticalAlignment = VerticalAlignment.Center;
        Ds.SetIcon(button, DsIcon.Close);
        AutomationProperties.SetName(button, label);
        // IsCancel gives Escape the same effect as clicking close on every card built with Header.
        button.IsCancel = true;
        button.Click += (_, _) => _model.RequestHide();
        return button;
    }

    private Button ShowFilesButton()
    {
        var button = HudButton("Gartetix.Hud.Button.Outline", S.Upload_ShowInFolder);
        button.Click += (_, _) => _model.RequestShowFiles();
        return button;
    }

    /// <summary>
    /// This opens the confirmation prompt; nothing is deleted until ConfirmDelete's Delete is
    /// clicked.
    /// </summary>
    private Button DeleteButton()
    {
        var button = HudButton("Gartetix.Hud.Button.DangerGhost", S.Bar_DeleteEllipsis);
        button.Click += (_, _) => _model.IsConfirmingDelete = true;
        return button;
    }

    // ··· opening Show files (optional) and Copy details; optional delete
    // below a separator, styled destructive.
    private Button MoreButton(bool showFiles, bool delete)
    {
        // The flags are captured in the click handler below, so the menu reflects the values
        // passed when this card was built.
        var more = new Button { Style = Find("Gartetix.Hud.Button.Outline") };
        more.Padding = new Thickness(9, 0, 9, 0);
        Ds.SetIcon(more, DsIcon.More);
        AutomationProperties.SetName(more, S.Upload_MoreActions);
        more.ToolTip = S.Upload_MoreActions;
        more.Click += (_, _) =>
        {
            // A new menu is built on each click, so it never holds entries from an earlier build.
            var menu = new ContextMenu { Style = Find("Gartetix.ContextMenu") };
            menu.PlacementTarget = more;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.VerticalOffset = 4;
            menu.MinWidth = 220;
            // The menu's direction is set to the localisation setting when it is built.
            menu.FlowDirection = Loc.FlowDirection;
            if (showFiles)
                menu.Items.Add(MenuEntry(S.Upload_ShowInFolder, _model.RequestShowFiles));
            menu.Items.Add(MenuEntry(S.Common_CopyDetails, _model.RequestCopyDetails));
            if (delete)
            {
                menu.Items.Add(new Separator());
                // Delete in the menu opens the same confirmation prompt as the Delete button,
                // below a separator and in destructive style.
                var deleteItem = MenuEntry(S.Bar_Delete,
                    () => _model.IsConfirmingDelete = true);
                deleteItem.Style = Find("Gartetix.MenuItem.Destructive");
                menu.Items.Add(deleteItem);
            }
            menu.IsOpen = true;
        };
        return more;
    }

    /// <summary>
    /// Wraps a parameterless model action as a menu click handler.
    /// </summary>
    private static MenuItem MenuEntry(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// A new block is made on each call because a WPF element can have only one parent, and several
    /// layouts show the name.
    /// </summary>
    private TextBlock RecordingName()
    {
        var text = new TextBlock
        {
            Style = Find("Gartetix.Text.Numeric"),
            Text = _model.Title,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Gartetix.Brush.Hud.Fg2");
        return text;
    }

    /// <summary>
    /// Titles wrap rather than trim, so long localised titles stay fully readable.
    /// </summary>
    private static TextBlock Title(string text) => new()
    {
        Style = Find("Gartetix.Hud.Text.Title"),
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// A null brush keeps the colour from the caption style; otherwise the brush resource key is
    /// bound so it tracks theme changes.
    /// </summary>
    private static TextBlock Caption(string text, string? brush = null)
    {
        var block = new TextBlock
        {
            Style = Find("Gartetix.Hud.Text.Caption"),
            Text = text,
            TextWrapping = TextWrapping.Wrap
        };
        if (brush != null)
            block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    // Small numeric line, e.g. the readable twin of the bar.
    private static TextBlock Small(string text)
    {
        // The explicit size and line height are set locally, so they take precedence over the
        // numeric style's values.
        var block = new TextBlock
        {
            Style = Find("Gartetix.Text.Numeric"),
            Text = text,
            FontSize = 12,
            LineHeight = 16,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "Gartetix.Brush.Hud.Muted");
        return block;
    }

    private static Button HudButton(string style, string text,
        DsIcon icon = DsIcon.None)
    {
        // Content is the plain label; the icon, when given, is attached through the Ds attached
        // properties at 14px.
        var button = new Button { Style = Find(style), Content = text };
        if (icon != DsIcon.None)
        {
            Ds.SetIcon(button, icon);
            Ds.SetIconSize(button, 14);
        }
        return button;
    }

    /// <summary>
    /// Each item's margin is overwritten, so any margin set before Row is lost, while spacing
    /// applied to the returned row is kept.
    /// </summary>
    private static WrapPanel Row(params FrameworkElement[] items)
    {
        // Wrapping row; the negative margin offsets the trailing item gaps.
        var row = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, -8, -8)
        };
        foreach (var item in items)
        {
            // With 8px right and bottom gaps and a -8 margin on the row, two 80px buttons take
            // 80+8+80+8-8 = 168px.
            item.Margin = new Thickness(0, 0, 8, 8);
            row.Children.Add(item);
        }
        return row;
    }

    // Vertical stack with uniform spacing between the items.
    private static StackPanel Stack(double spacing, params FrameworkElement[] items)
    {
        var stack = new StackPanel();
        // The first item keeps its margin; each later one gets the spacing added on top. Stack(10,
        // a, b, c) adds 10 to the top of b and c only.
        for (var i = 0; i < items.Length; i++)
            stack.Children.Add(i == 0 ? items[i] : Spaced(items[i], spacing));
        return stack;
    }

    private static FrameworkElement Spaced(FrameworkElement element, double top)
    {
        // The spacing is added to the existing top margin and the same element is returned, so it
        // composes with margins set earlier.
        var margin = element.Margin;
        element.Margin = new Thickness(margin.Left, margin.Top + top, margin.Right, margin.Bottom);
        return element;
    }

    // App-level token style lookup.
    private static Style Find(string key) =>
        (Style)System.Windows.Application.Current.FindResource(key);

    /// <summary>Control type and name come from the model, never from state
    /// swaps, so the automation tree keeps one stable item across the
    /// rebuilds above.</summary>
    private sealed class CardPeer : FrameworkElementAutomationPeer
    {
        private readonly UploadCardView _owner;

        public CardPeer(UploadCardView owner) : base(owner) { _owner = owner; }

        /// <summary>
        /// Reported as a Group no matter which phase layout is currently in Content.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Group;

        /// <summary>
        /// A fixed class name, independent of the rebuilt content, so automation clients see the
        /// same class name across phases.
        /// </summary>
        protected override string GetClassNameCore() => nameof(UploadCardView);

        /// <summary>
        /// Read from the model on each query, so the name matches the latest Title even before any
        /// rebuild.
        /// </summary>
        protected override string? GetNameCore() => _owner._model.Title;
    }
}
