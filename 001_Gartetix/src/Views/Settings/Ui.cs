using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Gartetix.UI.DesignSystem;

namespace Gartetix.Views.Settings;

/// <summary>
/// Settings-page construction kit: grouped lists and rows.
/// No per-control colours — the control style and tokens decide appearance.
/// </summary>
public static class Ui
{
    /// <summary>Title indentation of a HUD row that has a leading icon well.</summary>
    public const double HudTextIndent = 38;

    /// <summary>
    /// Throws when the key is missing, and also when the resource is not a Style.
    /// </summary>
    public static Style Find(string key) => (Style)Application.Current.FindResource(key);

    public static TextBlock Text(string text, string style = "Gartetix.Text.Control",
                                 string brush = "Gartetix.Brush.Foreground")
    {
        // Null text becomes empty so callers can pass optional strings.
        var tb = new TextBlock { Text = text ?? string.Empty, Style = Find(style) };
        // The foreground is a dynamic resource reference, so it follows theme switches without
        // rebuilding the element.
        tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return tb;
    }

    public static TextBlock Caption(string text, string brush = "Gartetix.Brush.MutedForeground")
        => Text(text, "Gartetix.Text.Caption", brush);

    /// <summary>UIA-marked section header (heading level 1 by default).</summary>
    public static TextBlock Heading(string text, string style = "Gartetix.Text.Title")
    {
        var tb = Text(text, style);
        AutomationProperties.SetHeadingLevel(tb, AutomationHeadingLevel.Level1);
        return tb;
    }

    /// <summary>
    /// A themed button.
    /// </summary>
    /// <param name="size">
    /// Visual scale. Leave it at the default <see cref="DsSize.Sm"/> (compact) unless the
    /// control is the page's primary action — large buttons dominate the UI.
    /// </param>
    /// <param name="icon">Optional leading glyph (<see cref="Ds.SetIcon"/>).</param>
    public static Button Button(string style, string text, Action onClick,
                                DsSize size = DsSize.Sm, DsIcon icon = DsIcon.None)
    {
        var b = new Button { Style = Find(style), Content = text };
        Ds.SetSize(b, size);
        Ds.SetIcon(b, icon);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Underlined text link (in-text actions like account recovery).</summary>
    public static Button Link(string text, Action onClick, bool caption = false,
                              DsIcon icon = DsIcon.None)
    {
        var b = new Button
        {
            Style = Find(caption ? "Gartetix.Button.Link.Caption" : "Gartetix.Button.Link"),
            Content = text
        };
        Ds.SetIcon(b, icon);
        AutomationProperties.SetName(b, text);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static CheckBox Switch(string name, bool isOn, Action<bool> onChanged)
    {
        // The initial IsChecked is set before the handlers are attached, so building the switch
        // does not call onChanged.
        var s = new CheckBox { Style = Find("Gartetix.Switch"), IsChecked = isOn, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(s, name);
        // Checked and Unchecked also fire when IsChecked is set from code, not only on user
        // clicks. A null IsChecked raises neither event.
        s.Checked += (_, _) => onChanged(true);
        s.Unchecked += (_, _) => onChanged(false);
        return s;
    }

    public static Border Divider() => new() { Style = Find("Gartetix.Divider") };

    /// <summary>
    /// Grouped section: optional small header, one continuous card containing every
    /// row separated by dividers, and an optional explanatory footer under the card.
    /// </summary>
    public static StackPanel Section(string? title, string? footer, params UIElement[] rows)
    {
        var panel = new StackPanel();

        if (title is not null)
        {
            var header = Text(title, "Gartetix.Text.Label", "Gartetix.Brush.MutedForeground");
            header.Margin = new Thickness(4, 0, 4, 8);
            AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level2);
            panel.Children.Add(header);
        }

        var stack = new StackPanel();
        foreach (var row in rows)
        {
            // A divider goes only between rows, never before the first or after the last. An empty
            // rows array gives an empty card.
            if (stack.Children.Count > 0)
            {
                stack.Children.Add(Divider());
            }
            stack.Children.Add(row);
        }

        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        card.SnapsToDevicePixels = true;
        card.SetResourceReference(Border.BackgroundProperty, "Gartetix.Brush.Card");
        card.SetResourceReference(Border.BorderBrushProperty, "Gartetix.Brush.Border");
        panel.Children.Add(card);

        if (footer is not null)
        {
            var note = Caption(footer);
            note.Margin = new Thickness(4, 8, 4, 0);
            panel.Children.Add(note);
        }

        return panel;
    }

    /// <summary>
    /// Single list row: leading text block (title + optional subtitle) with trailing
    /// accessory anchored to the right.
    /// </summary>
    /// <param name="subtitleBrush">Resource key for the subtitle colour, e.g. "Gartetix.Brush.Danger".</param>
    public static FrameworkElement Row(string title, string? subtitle, UIElement? accessory, string? subtitleBrush = null)
    {
        var label = Text(title, "Gartetix.Text.Label");
        label.TextWrapping = TextWrapping.Wrap;

        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(label);
        // Null or empty subtitles add no caption line, so the row is single-line.
        if (!string.IsNullOrEmpty(subtitle))
        {
            // Brushes are resource keys applied as dynamic references, so subtitle colours follow
            // theme changes.
            var s = Caption(subtitle, subtitleBrush ?? "Gartetix.Brush.MutedForeground");
            s.Margin = new Thickness(0, 2, 0, 0);
            content.Children.Add(s);
        }

        // Natural row, confined to the panel by its own MaxWidth: the accessory stays
        // right-anchored in full-width sections while dividers follow the row (no
        // Grid star-width bleed on right-aligned / centered pages).
        return new AccessoryRow(label, content, accessory)
        {
            Spacing = 16,
            MinHeight = 24,
            Margin = new Thickness(16, 10, 16, 10)
        };
    }

    /// <summary>Plain padded panel with no section card.</summary>
    public static Border Padded(UIElement content, double padding = 16)
        => new() { Padding = new Thickness(padding), Child = content };

    /// <summary>Packs prepared elements into a horizontal row.</summary>
    public static StackPanel HStack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        foreach (var child in children)
        {
            if (child is FrameworkElement fe)
            {
                if (panel.Children.Count > 0)
                {
                    // The spacing replaces the left margin of every child after the first; the
                    // child's other margin sides are kept. Elements that are not FrameworkElements
                    // get neither spacing nor centring.
                    fe.Margin = new Thickness(spacing, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
                }
                fe.VerticalAlignment = VerticalAlignment.Center;
            }

            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>Packs prepared elements into a vertical column.</summary>
    public static StackPanel VStack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel();

        foreach (var child in children)
        {
            if (child is FrameworkElement fe && panel.Children.Count > 0)
            {
                // The spacing replaces the top margin of every child after the first; the child's
                // other margin sides are kept.
                fe.Margin = new Thickness(fe.Margin.Left, spacing, fe.Margin.Right, fe.Margin.Bottom);
            }

            panel.Children.Add(child);
        }

        return panel;
    }

    // ------------------------------------------------------------------
    // HUD — Gartetix.Hud.* resources
    // ------------------------------------------------------------------

    /// <summary>
    /// HUD grouped section: section label, one card containing every row separated by
    /// dividers, and an optional footer under the card. Rows must be
    /// HUD-chromed (<see cref="HudRowChrome{T}"/>) — every row owns its own padding.
    /// </summary>
    public static StackPanel HudSection(string? title = null, string? footer = null, params UIElement[] rows)
    {
        var panel = new StackPanel();

        if (title is not null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = title,
                Style = Find("Gartetix.Hud.Text.SectionLabel"),
                Margin = new Thickness(2, 0, 2, 8)
            });
        }

        var stack = new StackPanel();
        foreach (var row in rows)
        {
            // Dividers go only between rows, as in Section.
            if (stack.Children.Count > 0)
            {
                stack.Children.Add(new Border { Style = Find("Gartetix.Hud.HDivider") });
            }
            stack.Children.Add(row);
        }

        panel.Children.Add(new Border { Style = Find("Gartetix.Hud.Card"), Child = stack });

        if (footer is not null)
        {
            var note = HudCaption(footer, "Gartetix.Brush.Hud.Muted");
            note.Margin = new Thickness(2, 8, 2, 0);
            panel.Children.Add(note);
        }

        return panel;
    }

    /// <summary>HUD text in the HUD foreground colour.</summary>
    public static TextBlock HudText(string text, string style = "Gartetix.Text.Control",
                                    string brush = "Gartetix.Brush.Hud.Fg")
        => Text(text, style, brush);

    public static TextBlock HudCaption(string text, string brush = "Gartetix.Brush.Hud.Muted")
        => Text(text, "Gartetix.Text.Caption", brush);

    /// <param name="info">When set, an info button appears after the title
    /// (see <see cref="HudTitle"/>).</param>
    public static AccessoryRow HudRow(DsIcon icon, string title, string? subtitle, UIElement? accessory, string? subtitleBrush = null,
                                      string? info = null)
    {
        var label = HudTitle(title, info);

        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(label);
        if (!string.IsNullOrEmpty(subtitle))
        {
            // HUD row subtitles sit in the header block, leaving section footers for warnings.
            var s = HudCaption(subtitle, subtitleBrush ?? "Gartetix.Brush.Hud.Muted");
            s.Margin = new Thickness(0, 2, 0, 0);
            content.Children.Add(s);
        }

        FrameworkElement body = content;
        var indent = 0.0;
        if (icon != DsIcon.None)
        {
            // Leading icon well
            var wrap = new DockPanel();
            var well = new HudWell
            {
                Icon = icon,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(well, Dock.Left);
            wrap.Children.Add(well);
            // The last DockPanel child fills the remaining space, so the content has to be added
            // after the docked well.
            wrap.Children.Add(content);
            body = wrap;
            // This must equal the well width plus its 10-unit right margin so a stacked accessory
            // starts at the title's text column.
            indent = HudTextIndent;
        }

        // TitleIndent counts the icon well in the stacking test, and StackedIndent lines a stacked
        // accessory up with the title text rather than the icon. Both are 0 when there is no icon.
        return HudRowChrome(new AccessoryRow(label, body, accessory)
        {
            Spacing = 12,
            StackedIndent = indent,
            TitleIndent = indent
        });
    }

    /// <summary>Title with an inline info button (the shared HudInfoButton).</summary>
    public static TextBlock HudTitle(string title, string? info = null)
    {
        var label = Text(title, "Gartetix.Text.Label", "Gartetix.Brush.Hud.Fg");
        if (info is not null)
        {
            // The info button is placed inline within the title text so it follows the last word
            // when the title wraps.
            label.Inlines.Add(new System.Windows.Documents.InlineUIContainer(new HudInfoButton(title, info))
            {
                BaselineAlignment = BaselineAlignment.Center
            });
        }
        return label;
    }

    /// <summary>HUD row chrome: row margins and minimum height.</summary>
    public static T HudRowChrome<T>(T row) where T : FrameworkElement
    {
        row.Margin = new Thickness(12, 10, 12, 10);
        row.MinHeight = 32;
        return row;
    }

    public static CheckBox HudSwitch(string name, bool isOn, Action<bool> onChanged)
    {
        // Styled with the base switch style first and then restyled, so the name and change
        // handlers from Switch are kept.
        var s = Switch(name, isOn, onChanged);
        s.Style = Find("Gartetix.Hud.Switch");
        return s;
    }

    /// <summary>HUD pill button (solid / outline / ghost).</summary>
    public static Button HudButton(string text, Action onClick,
                                   string style = "Gartetix.Hud.Button.Outline",
                                   DsIcon icon = DsIcon.None)
    {
        var b = new Button { Style = Find(style), Content = text };
        Ds.SetIcon(b, icon);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>HUD text link.</summary>
    public static Button HudLink(string text, Action onClick, bool caption = false,
                                 DsIcon icon = DsIcon.None)
    {
        // Link sets the automation name and click handler; only the style is swapped afterwards.
        var b = Link(text, onClick, caption, icon);
        b.Style = Find(caption ? "Gartetix.Hud.Button.Link.Caption" : "Gartetix.Hud.Button.Link");
        return b;
    }

    /// <summary>
    /// HUD-styled status banner.
    /// </summary>
    public static Banner HudBanner(BannerKind kind, string title, string? message = null,
                                   object? content = null)
        => new()
        {
            Style = Find("Gartetix.Hud.Banner"),
            Kind = kind,
            Title = title,
            Message = message,
            Content = content
        };

    public static ComboBox HudComboBox(string name)
    {
        // The minimum width keeps short item texts from shrinking the box.
        var c = new ComboBox { Style = Find("Gartetix.Hud.ComboBox"), MinWidth = 140 };
        AutomationProperties.SetName(c, name);
        return c;
    }

    public static ComboBoxItem HudComboBoxItem(string text, object? tag)
        => new() { Content = text, Tag = tag, Style = Find("Gartetix.Hud.ComboBoxItem") };
}

/// <summary>
/// Row that renders its accessory as an ordinary child (clipping and disabled state
/// continue to work) positioned at the right edge; if the row cannot fit title and
/// accessory side by side it stacks the accessory under the title instead.
/// </summary>
public sealed class AccessoryRow : FrameworkElement
{
    readonly FrameworkElement _title;
    readonly UIElement _content;
    readonly UIElement? _accessory;
    bool _stacked;

    public double Spacing { get; set; } = 12;
    /// <summary>Offset of the title's text column, counted when deciding whether to stack.</summary>
    public double TitleIndent { get; set; }
    /// <summary>Indentation of the accessory when the row is stacked.</summary>
    public double StackedIndent { get; set; }

    /// <summary>
    /// The title is only measured here, never added as a child. It must sit inside the content so
    /// that it is actually rendered.
    /// </summary>
    public AccessoryRow(FrameworkElement title, UIElement content, UIElement? accessory)
    {
        _title = title;
        _content = content;
        _accessory = accessory;
        // The children are added to both the visual and logical trees so that inherited
        // properties, resource lookup and disabled state reach them like ordinary children.
        AddVisualChild(content);
        AddLogicalChild(content);
        if (accessory is not null)
        {
            AddVisualChild(accessory);
            AddLogicalChild(accessory);
        }
    }

    /// <summary>
    /// Child 0 is always the content and child 1 the accessory, if there is one; GetVisualChild
    /// relies on this order.
    /// </summary>
    protected override int VisualChildrenCount => _accessory is null ? 1 : 2;
    protected override Visual GetVisualChild(int index) => index == 0 ? _content : _accessory!;
    protected override IEnumerator LogicalChildren
        => (_accessory is null ? new object[] { _content } : new object[] { _content, _accessory }).GetEnumerator();

    protected override Size MeasureOverride(Size available)
    {
        // Without an accessory the row just passes the whole size through to the content and never
        // stacks.
        if (_accessory is null)
        {
            _content.Measure(available);
            return _content.DesiredSize;
        }

        // The accessory gets unlimited width so its natural width decides the stacking test, and
        // the row height limits it.
        _accessory.Measure(new Size(double.PositiveInfinity, available.Height));
        var acc = _accessory.DesiredSize;

        // The title is measured unconstrained to get its single-line width. This tells the row
        // whether the accessory fits beside it; the later content measure then sets the real
        // wrapped size.
        _title.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var titleWidth = _title.DesiredSize.Width;

        // With no width limit the row reports exactly the side-by-side width, so it never stacks
        // under an infinite width constraint.
        var width = double.IsInfinity(available.Width)
            ? TitleIndent + titleWidth + Spacing + acc.Width
            : available.Width;
        // Stacks when indent + title width + spacing + accessory width exceed the available width.
        // For example, with indent 38, title 180, spacing 12 and accessory 60, the total is 290,
        // so a width of 280 stacks and 300 does not.
        _stacked = TitleIndent + titleWidth + Spacing + acc.Width > width;

        if (_stacked)
        {
            // In the stacked layout the content gets the full row width, and the accessory goes
            // under it after an 8-unit gap. The arrange step uses the same 8, so the two must stay
            // equal.
            _content.Measure(new Size(width, double.PositiveInfinity));
            // Accessory under the title, indented to the title's text column
            _accessory.Measure(new Size(Math.Max(0, width - StackedIndent), double.PositiveInfinity));
            // Reported height is the content height + 8 + the accessory height, matching where
            // ArrangeOverride places the accessory.
            return new Size(width, _content.DesiredSize.Height + 8 + _accessory.DesiredSize.Height);
        }

        // Side by side, the content gets the width left after the spacing and the accessory. It is
        // clamped at 0 so a wide accessory can't produce a negative width.
        _content.Measure(new Size(Math.Max(0, width - Spacing - acc.Width), double.PositiveInfinity));
        return new Size(width, Math.Max(_content.DesiredSize.Height, acc.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (_accessory is null)
        {
            _content.Arrange(new Rect(final));
            return final;
        }

        var acc = _accessory.DesiredSize;

        // Arrange relies on the _stacked value that MeasureOverride set, so Measure must run with
        // the current accessory before Arrange.
        if (_stacked)
        {
            var titleHeight = _content.DesiredSize.Height;
            _content.Arrange(new Rect(0, 0, final.Width, titleHeight));
            _accessory.Arrange(new Rect(StackedIndent, titleHeight + 8,
                                        Math.Min(acc.Width, Math.Max(0, final.Width - StackedIndent)), acc.Height));
            return final;
        }

        // This must match the width given to the content in MeasureOverride, or the title would
        // wrap differently from its measured height.
        var contentWidth = Math.Max(0, final.Width - Spacing - acc.Width);
        _content.Arrange(new Rect(0, (final.Height - _content.DesiredSize.Height) / 2,
                                  contentWidth, _content.DesiredSize.Height));
        // The accessory is pinned to the right edge and both children are centred vertically
        // within the final height.
        _accessory.Arrange(new Rect(final.Width - acc.Width, (final.Height - acc.Height) / 2,
                                    acc.Width, acc.Height));
        return final;
    }
}
