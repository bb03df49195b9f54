/*
 * Builds and shows a non-modal, topmost window with one text field and an OK button for entering a
 * server domain. OK trims the text, stores it in Configuration.CustomDomain along with an
 * environment type of "custom", and closes the window. Closing the window any other way leaves the
 * configuration unchanged.
 */
using Gartetix.Localization;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;

namespace Gartetix.Views.Launcher;

/// <summary>
/// The prompt that points the app at a custom server domain.
/// </summary>
internal static class CustomDomainPrompt
{
    /// <summary>Shows a small non-blocking window to set a custom domain.</summary>
    public static void Show()
    {
        var window = new DsWindow
        {
            Title = "Custom domain",
            Width = 360,
            SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            Topmost = true
        };

        // The console's field form, not the stock WPF box.
        var box = new System.Windows.Controls.TextBox
        {
            Text = Configuration.CustomDomain ?? string.Empty,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        };
        box.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Gartetix.TextBox");
        Ds.SetPlaceholder(box, "staging.example");

        var ok = new System.Windows.Controls.Button
        {
            Content = S.Common_OK,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            IsDefault = true
        };
        ok.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Gartetix.Button.Primary");
        ok.Click += (_, _) =>
        {
            var domain = box.Text.Trim();
            // Blank or all-whitespace input clears the setting instead of storing an empty string:
            // "  " trims to "" and becomes null.
            Configuration.CustomDomain = string.IsNullOrEmpty(domain) ? null : domain;
            Configuration.EnvironmentType = "custom";
            window.Close();
        };

        window.Content = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(20),
            Children = { box, ok }
        };

        // Focus is given only once the window has loaded and the box is in a live visual tree.
        // Selecting all means typing replaces the current domain.
        window.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
            System.Windows.Input.Keyboard.Focus(box);
        };

        // Show rather than ShowDialog, so this method returns at once and the OK handler runs
        // later.
        window.Show();
        window.Activate();
    }
}
