using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Views.Logs;
using Gartetix.Views.Shortcuts;

namespace Gartetix.Views.Settings;

/// <summary>The sidebar sections of the settings window, in the order they are listed.</summary>
public enum SettingsSection { General, Shortcuts, Updates, Advanced }

/// <summary>
/// Settings: a sidebar of sections beside the page of the chosen one. There is one window (Shell
/// keeps it), so Shortcuts and Submit logs are sections here rather than windows of their own.
/// Account and Recording have no section text of their own and sit under General.
/// </summary>
public sealed class SettingsWindow : DsWindow
{
    private readonly Dictionary<SettingsSection, RadioButton> _tabs = new();
    /// <summary>Each page is built on first visit and kept, so a half-edited pane survives a switch.</summary>
    private readonly Dictionary<SettingsSection, UIElement> _pages = new();
    private readonly ScrollViewer _page;

    public SettingsWindow()
    {
        Title = S.Common_Settings;
        // The panes are drawn with the HUD tokens, so the window is too.
        Surface = DsWindowSurface.Hud;
        Width = 760;
        Height = 620;
        MinWidth = 600;
        MinHeight = 420;
        FrameKey = "settings";

        var sidebar = new StackPanel { Width = 180, Margin = new Thickness(12, 16, 12, 16) };
        AutomationProperties.SetName(sidebar, S.Settings_A11y_Sections);
        // One Tab stop for the list; the arrow keys move between sections.
        KeyboardNavigation.SetTabNavigation(sidebar, KeyboardNavigationMode.Once);
        KeyboardNavigation.SetDirectionalNavigation(sidebar, KeyboardNavigationMode.Cycle);
        foreach (var section in Enum.GetValues<SettingsSection>())
        {
            var tab = new RadioButton
            {
                Style = Ui.Find("Gartetix.Hud.Button.Ghost"),
                Content = SectionName(section),
                GroupName = nameof(SettingsWindow),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 2),
            };
            Ds.SetIcon(tab, SectionIcon(section));
            // Checked covers a click, the arrow keys and a screen reader's select alike.
            tab.Checked += (_, _) => Select(section);
            _tabs[section] = tab;
            sidebar.Children.Add(tab);
        }

        var rail = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = sidebar };
        rail.SetResourceReference(Border.BorderBrushProperty, "Gartetix.Brush.Hud.Hair");
        DockPanel.SetDock(rail, Dock.Left);

        _page = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };

        var layout = new DockPanel();
        layout.Children.Add(rail);
        layout.Children.Add(_page);
        Content = layout;

        Select(SettingsSection.General);
    }

    /// <summary>Shows the section's page and marks its tab; safe to call again for the section shown.</summary>
    public void Select(SettingsSection section)
    {
        if (!_pages.TryGetValue(section, out var page))
            _pages[section] = page = Page(section);
        if (!ReferenceEquals(_page.Content, page))
        {
            _page.Content = page;
            _page.ScrollToTop();
        }

        foreach (var (each, tab) in _tabs)
        {
            tab.IsChecked = each == section;
            // The chosen tab keeps the selection colours; the others go back to the style's.
            if (each == section)
            {
                tab.SetResourceReference(BackgroundProperty, "Gartetix.Brush.Hud.SelBg");
                tab.SetResourceReference(ForegroundProperty, "Gartetix.Brush.Hud.SelFg");
            }
            else
            {
                tab.ClearValue(BackgroundProperty);
                tab.ClearValue(ForegroundProperty);
            }
        }
    }

    private static UIElement Page(SettingsSection section)
    {
        var title = Ui.HudText(SectionName(section), "Gartetix.Text.Title", "Gartetix.Brush.Hud.Fg");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);

        UIElement body = section switch
        {
            SettingsSection.Shortcuts => new ShortcutsPane(),
            SettingsSection.Updates => new UpdatesPane(),
            SettingsSection.Advanced => new AdvancedPane(),
            _ => Ui.VStack(24, new AccountPane(), new GeneralPane(), new RecordingPane()),
        };

        var page = Ui.VStack(16, title, body);
        page.Margin = new Thickness(24, 20, 24, 24);
        return page;
    }

    private static string SectionName(SettingsSection section) => section switch
    {
        SettingsSection.Shortcuts => S.Settings_Section_Shortcuts,
        SettingsSection.Updates => S.Settings_Section_Updates,
        SettingsSection.Advanced => S.Settings_Section_Advanced,
        _ => S.Settings_Section_General,
    };

    private static DsIcon SectionIcon(SettingsSection section) => section switch
    {
        SettingsSection.Shortcuts => DsIcon.Keyboard,
        SettingsSection.Updates => DsIcon.Refresh,
        SettingsSection.Advanced => DsIcon.Wrench,
        _ => DsIcon.Gear,
    };
}
