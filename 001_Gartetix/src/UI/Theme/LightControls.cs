/*
 * Builds code-only WPF controls for a light theme: several button styles, list rows for cards and
 * popovers, card and badge surfaces, step dots, and a helper that finds the screen work area under
 * the mouse. The factories take colours and font sizes from GartetixLightTheme. Most buttons use
 * the template from CreateRoundedButtonTemplate, which binds the button's Background, BorderBrush,
 * BorderThickness and Padding into a Border and ContentPresenter, so setting those properties on
 * the button changes the drawn chrome. Hover is done with MouseEnter/MouseLeave handlers that
 * assign brushes directly. Each factory wires the caller's click handler last and returns a new
 * element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Gartetix.UI.Theme;

/// <summary>
/// The class has no fields, so nothing carries over between calls; each call builds a new element
/// tree that the caller owns.
/// </summary>
public static class LightControls
{
    // MARK: - Buttons

    public static Button CreatePrimaryButton(string text, RoutedEventHandler onClick, double cornerRadius = 10)
    {
        // The accent brush is used for both Background and BorderBrush so the hover handlers below
        // can swap the two together.
        var button = new Button
        {
            Content = text,
            Height = 40,
            Padding = new Thickness(18, 0, 18, 0),
            Background = GartetixLightTheme.Accent,
            Foreground = Brushes.White,
            BorderBrush = GartetixLightTheme.Accent,
            BorderThickness = new Thickness(0),
            FontSize = GartetixLightTheme.FontSizeBody,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            Template = CreateRoundedButtonTemplate(cornerRadius),
        };
        // The rounded template binds Background and BorderBrush from the button, so assigning
        // these local values repaints at once; MouseLeave puts back the exact resting brushes.
        button.MouseEnter += (_, _) => { button.Background = GartetixLightTheme.AccentHover; button.BorderBrush = GartetixLightTheme.AccentHover; };
        button.MouseLeave += (_, _) => { button.Background = GartetixLightTheme.Accent; button.BorderBrush = GartetixLightTheme.Accent; };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Outlined variant: a 1 px Border at rest, and on hover only the fill changes, to
    /// SurfaceMuted, while the border stays the same.
    /// </summary>
    public static Button CreateSecondaryButton(string text, RoutedEventHandler onClick, double cornerRadius = 10)
    {
        var button = new Button
        {
            Content = text,
            Height = 38,
            Padding = new Thickness(16, 0, 16, 0),
            Background = GartetixLightTheme.Surface,
            Foreground = GartetixLightTheme.TextPrimary,
            BorderBrush = GartetixLightTheme.Border,
            BorderThickness = new Thickness(1),
            FontSize = GartetixLightTheme.FontSizeBody,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            Template = CreateRoundedButtonTemplate(cornerRadius),
        };
        button.MouseEnter += (_, _) => button.Background = GartetixLightTheme.SurfaceMuted;
        button.MouseLeave += (_, _) => button.Background = GartetixLightTheme.Surface;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// The corner radius here is fixed at 8 rather than taken as a parameter. The fill is
    /// transparent at rest, so only the accent text shows.
    /// </summary>
    public static Button CreateGhostButton(string text, RoutedEventHandler onClick)
    {
        var button = new Button
        {
            Content = text,
            Height = 36,
            Padding = new Thickness(10, 0, 10, 0),
            Background = Brushes.Transparent,
            Foreground = GartetixLightTheme.Accent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = GartetixLightTheme.FontSizeBody,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            Template = CreateRoundedButtonTemplate(8),
        };
        // Hover shows an AccentSoft fill, and leaving returns to Transparent rather than to a
        // theme brush.
        button.MouseEnter += (_, _) => button.Background = GartetixLightTheme.AccentSoft;
        button.MouseLeave += (_, _) => button.Background = Brushes.Transparent;
        button.Click += onClick;
        return button;
    }

    /// <summary>Plain text link (underline look) in accent colour.</summary>
    public static Button CreateLinkButton(string text, RoutedEventHandler onClick)
    {
        // No Template is assigned, so this button keeps the standard Button template and gets no
        // hover handlers. The TextBlock content carries its own accent Foreground and underline.
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = text,
                TextDecorations = TextDecorations.Underline,
                Foreground = GartetixLightTheme.Accent,
            },
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = GartetixLightTheme.Accent,
            Cursor = Cursors.Hand,
            Padding = new Thickness(0),
            FocusVisualStyle = null,
        };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// The button stays circular because the corner radius is half of size; the default 26 gives a
    /// radius of 13.
    /// </summary>
    public static Button CreateLightCloseButton(RoutedEventHandler onClick, double size = 26)
    {
        var button = new Button
        {
            Width = size,
            Height = size,
            Background = GartetixLightTheme.SurfaceMuted,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
        };

        // This template binds only Background. It ignores the button's border and padding and
        // centres the content on both axes.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // The radius is computed once from size, so changing Width or Height later would no longer
        // give a circle.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(size / 2));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        button.Template = template;

        // The resting stroke brush is kept in a local so MouseLeave can restore it after the hover
        // colour.
        var brush = GartetixLightTheme.TextTertiary;
        // The cross is drawn on a 10 by 10 canvas. The canvas and its lines are not hit-testable,
        // so pointer hits fall through to the template's Border.
        var cross = new Canvas { Width = 10, Height = 10, IsHitTestVisible = false };
        // This local function builds one round-capped stroke at 1.6 thickness using the captured
        // resting brush.
        Line MakeLine(double x1, double y1, double x2, double y2) => new()
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = brush, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false,
        };
        // The two diagonals run from (1,1) to (9,9) and from (9,1) to (1,9). This leaves a 1-unit
        // inset on every side of the 10-unit canvas, so the round caps, which reach 0.8 past each
        // end, stay inside it.
        var line1 = MakeLine(1, 1, 9, 9);
        var line2 = MakeLine(9, 1, 1, 9);
        cross.Children.Add(line1);
        cross.Children.Add(line2);
        button.Content = cross;

        // The line strokes are not bound to anything, so hover has to set each line by reference.
        // This happens alongside darkening the circle to the Border brush.
        button.MouseEnter += (_, _) =>
        {
            button.Background = GartetixLightTheme.Border;
            line1.Stroke = GartetixLightTheme.TextPrimary;
            line2.Stroke = GartetixLightTheme.TextPrimary;
        };
        button.MouseLeave += (_, _) =>
        {
            button.Background = GartetixLightTheme.SurfaceMuted;
            line1.Stroke = brush;
            line2.Stroke = brush;
        };
        button.Click += onClick;
        return button;
    }

    // MARK: - Rows on cards

    /// <summary>Button that looks like a full-width row: leading icon, title, optional trailing label and chevron.</summary>
    public static Button CreateMenuRow(UIElement leading, string title, string? trailing, RoutedEventHandler onClick)
    {
        // There are three columns: Auto for the leading element, Star for the title, which takes
        // the remaining width, and Auto for the optional trailing label and glyph.
        var layout = new Grid { Background = Brushes.Transparent };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Only a FrameworkElement gets centred and a 12 px right gap; any other UIElement is
        // placed as it is. The caller's element is changed in place, and it must not already
        // belong to another panel, because Children.Add rejects an element that has a parent.
        if (leading is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            fe.Margin = new Thickness(0, 0, 12, 0);
        }
        Grid.SetColumn(leading, 0);
        layout.Children.Add(leading);

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = GartetixLightTheme.FontSizeBody,
            FontWeight = FontWeights.Medium,
            Foreground = GartetixLightTheme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleText, 1);
        layout.Children.Add(titleText);

        // A null or empty trailing leaves the third column with zero width, so the title reaches
        // the right edge. The caret glyph appears only together with the label.
        if (!string.IsNullOrEmpty(trailing))
        {
            var trailingPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The trailing label is capped at 140 px and trimmed with an ellipsis, so a long value
            // cannot push into the title column.
            trailingPanel.Children.Add(new TextBlock
            {
                Text = trailing,
                FontSize = GartetixLightTheme.FontSizeBody,
                Foreground = GartetixLightTheme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 140,
            });
            trailingPanel.Children.Add(new TextBlock
            {
                Text = "⌃",
                FontSize = GartetixLightTheme.FontSizeCaption,
                Margin = new Thickness(6, 0, 0, 0),
                Foreground = GartetixLightTheme.TextTertiary,
                VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetColumn(trailingPanel, 2);
            layout.Children.Add(trailingPanel);
        }

        // HorizontalContentAlignment Stretch is what lets the grid fill the row, because the
        // rounded template binds it to the ContentPresenter's HorizontalAlignment. The 14/12
        // Padding becomes that presenter's margin.
        var button = new Button
        {
            Content = layout,
            Padding = new Thickness(14, 12, 14, 12),
            Background = GartetixLightTheme.RowBackground,
            BorderBrush = GartetixLightTheme.RowBorder,
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            Template = CreateRoundedButtonTemplate(10),
        };
        button.MouseEnter += (_, _) => button.Background = GartetixLightTheme.RowHover;
        button.MouseLeave += (_, _) => button.Background = GartetixLightTheme.RowBackground;
        button.Click += onClick;
        return button;
    }

    /// <summary>Popover row with trailing checkmark for selected, compact padding, subtle hover.</summary>
    public static Button CreatePopoverRow(string title, bool isChecked, RoutedEventHandler onClick, string? subtitle = null, bool disabled = false)
    {
        // There are two columns: Star for the title and subtitle, and Auto for the check mark.
        var layout = new Grid { Background = Brushes.Transparent };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textPanel = new StackPanel();
        // A disabled row dims its title to TextTertiary. Title and subtitle are each capped at 240
        // px with ellipsis trimming.
        textPanel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = GartetixLightTheme.FontSizeBody,
            Foreground = disabled ? GartetixLightTheme.TextTertiary : GartetixLightTheme.TextPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240,
        });
        if (!string.IsNullOrEmpty(subtitle))
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = subtitle,
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = GartetixLightTheme.FontSizeSmall,
                Foreground = GartetixLightTheme.TextTertiary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 240,
            });
        }
        Grid.SetColumn(textPanel, 0);
        layout.Children.Add(textPanel);

        // An unchecked row adds nothing to the second column, so it collapses to zero width.
        if (isChecked)
        {
            var check = new TextBlock
            {
                Text = "✓",
                FontSize = GartetixLightTheme.FontSizeBody,
                Foreground = GartetixLightTheme.Accent,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(check, 1);
            layout.Children.Add(check);
        }

        // IsEnabled false stops Click from being raised, so the onClick handler wired below never
        // runs for a disabled row. The template does not react to IsEnabled, so the dimmed look
        // comes only from the title colour and the Arrow cursor.
        var button = new Button
        {
            Content = layout,
            Padding = new Thickness(12, 8, 12, 8),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = disabled ? Cursors.Arrow : Cursors.Hand,
            FocusVisualStyle = null,
            IsEnabled = !disabled,
            Template = CreateRoundedButtonTemplate(6),
        };
        // The disabled check keeps a disabled row from showing the hover fill. MouseLeave always
        // resets to Transparent, which is the resting fill in both states.
        button.MouseEnter += (_, _) => { if (!disabled) button.Background = GartetixLightTheme.RowHover; };
        button.MouseLeave += (_, _) => button.Background = Brushes.Transparent;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// This gives a small semibold caption with 8 px above and 4 px below, placed before a group of
    /// rows.
    /// </summary>
    public static TextBlock CreateSectionLabel(string text) => new()
    {
        Text = text,
        FontSize = GartetixLightTheme.FontSizeSmall,
        FontWeight = FontWeights.SemiBold,
        Foreground = GartetixLightTheme.TextTertiary,
        Margin = new Thickness(0, 8, 0, 4),
    };

    // MARK: - Surfaces

    public static Border CreatePopoverContainer(UIElement content, double width = 260) => new()
    {
        Background = GartetixLightTheme.Surface,
        BorderBrush = GartetixLightTheme.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(6),
        Width = width,
        Child = content,
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Color.FromRgb(16, 20, 34),
            Direction = 270,
            ShadowDepth = 4,
            Opacity = 0.10,
            BlurRadius = 18,
        },
    };

    /// <summary>
    /// A null padding gives 20 on every side, because a non-zero Thickness cannot be used as a
    /// default parameter value.
    /// </summary>
    public static Border CreateCard(UIElement content, double cornerRadius = 16, Thickness? padding = null) => new()
    {
        Background = GartetixLightTheme.Surface,
        BorderBrush = GartetixLightTheme.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(cornerRadius),
        Padding = padding ?? new Thickness(20),
        Child = content,
    };

    /// <summary>
    /// The text column is Star width but its stack is capped at 420 px. The finished grid is
    /// wrapped by CreateCard with its defaults of a 16 radius and 20 padding.
    /// </summary>
    public static Border CreateSurfaceCard(string title, string description, UIElement? trailing = null)
    {
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var texts = new StackPanel { MaxWidth = 420 };
        texts.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = GartetixLightTheme.FontSizeSubtitle,
            FontWeight = FontWeights.SemiBold,
            Foreground = GartetixLightTheme.TextPrimary,
        });
        // The description wraps with a fixed 20 px line height and sits 6 px below the title.
        texts.Children.Add(new TextBlock
        {
            Text = description,
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = GartetixLightTheme.FontSizeBody,
            Foreground = GartetixLightTheme.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
        });
        Grid.SetColumn(texts, 0);
        layout.Children.Add(texts);

        if (trailing != null)
        {
            // A FrameworkElement trailing item is centred and given a 16 px left gap from the
            // text. Like the leading element in CreateMenuRow, it is changed in place and must not
            // already have a parent.
            if (trailing is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.Margin = new Thickness(16, 0, 0, 0);
            }
            Grid.SetColumn(trailing, 1);
            layout.Children.Add(trailing);
        }

        return CreateCard(layout);
    }

    /// <summary>
    /// A corner radius of 999 is far more than half the badge height (10 px of vertical padding
    /// plus one caption line). The Border clamps it, so the ends draw fully round as a pill.
    /// </summary>
    public static Border CreateBadge(string text, Brush foreground, Brush background) => new()
    {
        Background = background,
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 5, 10, 5),
        Child = new TextBlock
        {
            Text = text,
            FontSize = GartetixLightTheme.FontSizeCaption,
            FontWeight = FontWeights.SemiBold,
            Foreground = foreground,
        },
    };

    /// <summary>
    /// All dots are 8 high with radius 4, so 8-wide dots are circles and the 22-wide active one is
    /// a capsule. For example, total 3 with activeIndex 1 gives widths 8, 22, 8 plus 3 px margins
    /// on each side: 56 px in all. An activeIndex outside 0..total-1 leaves every dot inactive, and
    /// a total of zero or less gives an empty panel.
    /// </summary>
    public static StackPanel CreateStepDots(int total, int activeIndex)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        for (var i = 0; i < total; i++)
        {
            var active = i == activeIndex;
            stack.Children.Add(new Border
            {
                Width = active ? 22 : 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(3, 0, 3, 0),
                Background = active ? GartetixLightTheme.Accent : GartetixLightTheme.Border,
            });
        }
        return stack;
    }

    // MARK: - Templates

    public static ControlTemplate CreateRoundedButtonTemplate(double cornerRadius)
    {
        // Every binding uses TemplatedParent, so later changes to a button's own properties, such
        // as the hover handlers setting Background, show up in its Border and ContentPresenter.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // Unlike the brushes, the corner radius is set once from the argument and not bound to
        // anything on the button.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // Binding Padding to the presenter's Margin is what makes the buttons' Padding values take
        // effect inside this template.
        content.SetBinding(FrameworkElement.MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // Content follows the button's HorizontalContentAlignment and is always centred vertically.
        content.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        template.VisualTree = border;
        return template;
    }

    // MARK: - Screen helpers

    public static Rect GetWorkAreaForCursor()
    {
        // Any exception in the lookup or conversion falls through to the catch below.
        try
        {
            // WinForms Screen picks the monitor under the cursor, and its WorkingArea is in device
            // pixels.
            var screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
            var work = screen.WorkingArea; // device pixels
            // The DPI stays 96 (scale 1) when there is no main window, no HwndSource, or no
            // CompositionTarget.
            double dpi = 96;
            if (PresentationSource.FromVisual(System.Windows.Application.Current?.MainWindow) is System.Windows.Interop.HwndSource src
                && src.CompositionTarget != null)
            {
                // The scale comes from the main window's composition target, not from the monitor
                // under the cursor. For example, at 150% M11 is 1.5, so dpi becomes 144 and scale
                // 0.667; a 2560×1400 work area then converts to about 1706.7×933.3
                // device-independent units.
                var m = src.CompositionTarget.TransformToDevice.M11 * 96.0;
                // The positive check keeps a zero or negative reading from making the 96/dpi
                // division infinite or negative.
                if (m > 0) dpi = m;
            }
            var scale = 96.0 / dpi;
            return new Rect(work.X * scale, work.Y * scale, work.Width * scale, work.Height * scale);
        }
        catch
        {
            // The fallback is the full primary screen in device-independent units at origin (0,0).
            // It includes the area of any docked taskbar, because it is not a work area.
            return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        }
    }
}
