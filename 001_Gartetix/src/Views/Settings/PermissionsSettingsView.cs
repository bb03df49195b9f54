/*
 * Builds a scrollable settings page with three permission rows (administrator privileges, screen
 * recording, microphone), a custom API domain field shown only in development mode, and a footer
 * with two external links. Each row is a PermissionControl that shows either a green "Granted"
 * badge or a grant button. The view subscribes each row to the PermissionManager singleton's
 * PropertyChanged for its matching property, so a row redraws whenever the manager reports that
 * property changed. Rechecks come from the grant button click and from a three-second
 * DispatcherTimer that calls CheckAllPermissions while the view is loaded and visible.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Gartetix.Services.Permissions;
using Gartetix.Utilities;

namespace Gartetix.Views.Settings
{
    /// <summary>
    /// Owns the shared manager reference and the refresh timer; the constructor must fetch the
    /// manager before BuildUI reads the initial granted flags, and it starts the timer only after
    /// the rows exist.
    /// </summary>
    public class PermissionsSettingsView : ScrollViewer
    {
        /// <summary>
        /// Same singleton that PermissionControl's click handler reaches through
        /// PermissionManager.Instance, so both paths recheck one shared state.
        /// </summary>
        private readonly PermissionManager _permissionManager;
        /// <summary>
        /// Created in StartRefreshTimer and stopped when the view raises Unloaded.
        /// </summary>
        private DispatcherTimer _refreshTimer;
        private StackPanel _mainPanel;
        /// <summary>
        /// The three row fields are set once in BuildUI; the PropertyChanged handlers capture their
        /// own local control rather than reading these fields.
        /// </summary>
        private PermissionControl _accessibilityControl;
        private PermissionControl _screenRecordingControl;
        private PermissionControl _microphoneControl;
        /// <summary>
        /// Opened through the shell by the footer's click handlers rather than shown in the UI.
        /// </summary>
        internal const string _privacyPolicyURL = "https://vendor.example/privacy";
        internal const string _dataCollectionURL = "https://vendor.example/security";
        
        public PermissionsSettingsView()
        {
            _permissionManager = PermissionManager.Instance;
            
            // InitializeView, BuildUI and StartRefreshTimer run in this order, so the first
            // CheckAllPermissions happens after every row has subscribed and can react to it.
            InitializeView();
            BuildUI();
            StartRefreshTimer();
        }
        
        private void InitializeView()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Disabling horizontal scrolling gives children a finite width, which lets the wrapped
            // description text blocks wrap instead of growing sideways.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Padding = new Thickness(0);
            Margin = new Thickness(0);
            Background = Brushes.Transparent;
        }
        
        private void BuildUI()
        {
            _mainPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0)
            };
            
            // The administrator row reuses the accessibility property and check method; the
            // synchronous check is wrapped to return Task.CompletedTask so it fits the Func<Task>
            // request delegate.
            _accessibilityControl = CreatePermissionControl(
                "Administrator Privileges",
                "For full keyboard and mouse event tracking, Gartetix needs to run with administrator privileges. Click 'Restart as Administrator' to grant this. Windows will prompt you for confirmation. After restarting, the app will have the necessary privileges.",
                _permissionManager.IsAccessibilityPermissionGranted,
                () => { _permissionManager.CheckAccessibilityPermission(); return Task.CompletedTask; },
                () => _permissionManager.IsAccessibilityPermissionGranted,
                "Restart as Administrator"
            );
            _mainPanel.Children.Add(_accessibilityControl);
            
            // The request here is awaited, so the button handler's 500 ms pause and recheck begin
            // only after the async permission check completes.
            _screenRecordingControl = CreatePermissionControl(
                "Screen Recording Permission",
                "This permission allows Gartetix to capture your screen content. Click 'Grant Permission' to receive a consent prompt from Windows. We use this recording to create a reconstructed video with enhanced visuals, zooms, cursor movements, and AI narration.",
                _permissionManager.IsScreenRecordingPermissionGranted,
                async () => await _permissionManager.CheckScreenRecordingPermissionAsync(),
                () => _permissionManager.IsScreenRecordingPermissionGranted
            );
            _mainPanel.Children.Add(_screenRecordingControl);
            
            // Last row, so showDivider is false and no bottom border line is drawn; isOptional
            // dims its label to alpha 204 instead of plain white.
            _microphoneControl = CreatePermissionControl(
                "Microphone Permission (Optional)",
                "This allows Gartetix to record your voice during screen recording. We use your audio to understand context for the AI, but your original voice won't appear in the final video.\n\nNote: Gartetix can record your screen without microphone permission. Grant this permission if you need to provide spoken instructions to the AI.",
                _permissionManager.IsMicrophonePermissionGranted,
                async () => await _permissionManager.RequestMicrophonePermissionAsync(),
                () => _permissionManager.IsMicrophonePermissionGranted,
                showDivider: false,
                isOptional: true
            );
            _mainPanel.Children.Add(_microphoneControl);
            
            // Development settings are added only in development mode and sit between the
            // permission rows and the footer.
            if (Configuration.IsDevelopmentMode)
            {
                var devSettings = CreateDevelopmentSettings();
                _mainPanel.Children.Add(devSettings);
            }
            
            var footer = CreatePrivacyFooter();
            _mainPanel.Children.Add(footer);
            
            // The finished stack becomes the ScrollViewer's single content element.
            Content = _mainPanel;
        }
        
        private StackPanel CreateDevelopmentSettings()
        {
            var sectionPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0)
            };
            
            // Alpha 26 of 255 is about 10% white for the header fill and alpha 51 about 20% for
            // its top and bottom lines.
            var devHeader = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                Padding = new Thickness(24, 8, 24, 8),
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(0, 1, 0, 1)
            };
            
            var devLabel = new TextBlock
            {
                Text = "DEVELOPMENT SETTINGS",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255))
            };
            devHeader.Child = devLabel;
            sectionPanel.Children.Add(devHeader);

            var row = new Border
            {
                Padding = new Thickness(24, 16, 24, 16)
            };
            var rowPanel = new StackPanel { Orientation = Orientation.Vertical };
            row.Child = rowPanel;

            var domainLabel = new TextBlock
            {
                Text = "Custom API Domain",
                FontSize = 14,
                FontWeight = FontWeights.Regular,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 8)
            };
            rowPanel.Children.Add(domainLabel);

            var instructions = new TextBlock
            {
                Text = "Set a custom domain for API requests (e.g. localhost:3000). This option is available in development builds and is only used when the 'Custom' environment is selected.",
                FontSize = 12,
                FontWeight = FontWeights.Light,
                Foreground = new SolidColorBrush(Color.FromRgb(167, 166, 171)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
                LineHeight = 18
            };
            rowPanel.Children.Add(instructions);

            // A null CustomDomain is shown as an empty box, so the field never displays the text
            // "null".
            var customDomainBox = new TextBox
            {
                Text = Configuration.CustomDomain ?? string.Empty,
                Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                Padding = new Thickness(8),
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                AcceptsReturn = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 32
            };
            // Every keystroke writes straight to Configuration.CustomDomain with no trimming or
            // checks; clearing the box stores an empty string, not null.
            customDomainBox.TextChanged += (s, e) => { Configuration.CustomDomain = customDomainBox.Text; };
            rowPanel.Children.Add(customDomainBox);

            sectionPanel.Children.Add(row);
            return sectionPanel;
        }
        
        private StackPanel CreatePrivacyFooter()
        {
            var footer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(24, 24, 24, 24)
            };
            
            var linksPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 0)
            };
            
            var privacyLink = new TextBlock
            {
                Text = "Privacy Policy",
                FontSize = 12,
                FontWeight = FontWeights.Regular,
                Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
                Cursor = System.Windows.Input.Cursors.Hand,
                TextDecorations = System.Windows.TextDecorations.Underline
            };
            // UseShellExecute is true so the operating system opens the URL with its default
            // handler; any failure is logged and swallowed so the click handler never throws on
            // the UI thread.
            privacyLink.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _privacyPolicyURL,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[PERMISSIONS_VIEW] Failed to open privacy policy URL");
                }
            };
            linksPanel.Children.Add(privacyLink);

            var dataCollectionLink = new TextBlock
            {
                Text = "Security & trust",
                FontSize = 12,
                FontWeight = FontWeights.Regular,
                Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
                Cursor = System.Windows.Input.Cursors.Hand,
                TextDecorations = System.Windows.TextDecorations.Underline,
                Margin = new Thickness(20, 0, 0, 0)
            };
            // Same open-and-log pattern as the privacy link, with a 20-unit left margin separating
            // the two links.
            dataCollectionLink.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _dataCollectionURL,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[PERMISSIONS_VIEW] Failed to open security URL");
                }
            };
            linksPanel.Children.Add(dataCollectionLink);
            
            footer.Children.Add(linksPanel);
            
            return footer;
        }
        
        /// <summary>
        /// Builds a row and wires it to the manager's change events; callers pass both the current
        /// granted flag for the first paint and a getter that later refreshes read.
        /// </summary>
        private PermissionControl CreatePermissionControl(
            string label,
            string description,
            bool isGranted,
            Func<Task> requestAction,
            Func<bool> checkPermission,
            string buttonText = null,
            bool showDivider = true,
            bool isOptional = false)
        {
            var control = new PermissionControl(label, description, isGranted, requestAction, checkPermission, buttonText, showDivider, isOptional);
            
            // The subscription depends on exact label text: "Microphone Permission (Optional)"
            // maps to IsMicrophonePermissionGranted, but any label missing from this switch yields
            // null, and that row then gets no PropertyChanged updates after construction.
            var propertyName = label switch
            {
                "Administrator Privileges" => nameof(PermissionManager.IsAccessibilityPermissionGranted),
                "Accessibility Permission" => nameof(PermissionManager.IsAccessibilityPermissionGranted),
                "Screen Recording Permission" => nameof(PermissionManager.IsScreenRecordingPermissionGranted),
                "Microphone Permission" => nameof(PermissionManager.IsMicrophonePermissionGranted),
                "Microphone Permission (Optional)" => nameof(PermissionManager.IsMicrophonePermissionGranted),
                _ => null
            };
            
            if (propertyName != null)
            {
                // The handler ignores the event's value and calls checkPermission() to read the
                // manager's current flag; UpdatePermissionStatus then marshals the redraw to the
                // UI thread, whichever thread raised the event.
                _permissionManager.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == propertyName)
                    {
                        control.UpdatePermissionStatus(checkPermission());
                    }
                };
            }
            
            return control;
        }
        
        private void StartRefreshTimer()
        {
            // Checks once immediately so status is current right away rather than three seconds
            // later at the first tick.
            _permissionManager.CheckAllPermissions();
            
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _refreshTimer.Tick += (s, e) =>
            {
                // Ticks while hidden or unloaded do nothing, so a settings page that is not on
                // screen triggers no permission checks.
                if (IsLoaded && IsVisible)
                {
                    _permissionManager.CheckAllPermissions();
                }
            };
            _refreshTimer.Start();
            
            // The Unloaded handler stops the timer; nothing here starts it again when the view is
            // loaded again.
            Unloaded += (s, e) => _refreshTimer?.Stop();
        }
    }
    
    /// <summary>
    /// One permission row: a header grid with the label on the left and a status area on the right,
    /// and a wrapped description below.
    /// </summary>
    public class PermissionControl : Border
    {
        private readonly TextBlock _statusText;
        private readonly Button _grantButton;
        /// <summary>
        /// Stored for callers; redraws use the bool passed to UpdatePermissionStatus, so the
        /// control itself does not read this getter.
        /// </summary>
        private readonly Func<bool> _checkPermission;
        /// <summary>
        /// Invoked by the grant button; any exception it throws is caught and logged in the click
        /// handler.
        /// </summary>
        private readonly Func<Task> _requestAction;
        private readonly StackPanel _statusContainer;
        private readonly bool _isOptional;
        
        public PermissionControl(
            string label,
            string description,
            bool isGranted,
            Func<Task> requestAction,
            Func<bool> checkPermission,
            string buttonText = null,
            bool showDivider = true,
            bool isOptional = false)
        {
            _requestAction = requestAction;
            _checkPermission = checkPermission;
            _isOptional = isOptional;
            
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            
            Padding = new Thickness(24, 16, 24, 16);
            Margin = new Thickness(0);
            
            // With a divider, only a one-unit bottom border at 20% white separates this row from
            // the next.
            if (showDivider)
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
                BorderThickness = new Thickness(0, 0, 0, 1);
            }
            
            var mainPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0)
            };
            
            var headerRow = new Grid();
            // The star column lets the label take all leftover width, while the auto column sizes
            // to the badge or button.
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            var labelPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            
            var label_text = new TextBlock
            {
                Text = label,
                FontSize = 14,
                FontWeight = FontWeights.Regular,
                Foreground = isOptional ? new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)) : Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            labelPanel.Children.Add(label_text);
            
            Grid.SetColumn(labelPanel, 0);
            headerRow.Children.Add(labelPanel);
            
            _statusContainer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            
            _statusText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            
            // The visible blue rounded shape is the Border inside Content; the Button's own
            // background and border are cleared, and its template is replaced below.
            _grantButton = new Button
            {
                Content = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(33, 55, 255)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(16, 8, 16, 8),
                    Child = new TextBlock
                    {
                        Text = buttonText ?? "Grant Permission",
                        FontSize = 13,
                        FontWeight = FontWeights.Medium,
                        Foreground = Brushes.White
                    }
                },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            
            // This minimal template, a Grid holding a ContentPresenter, drops the default button
            // chrome and hover visuals; the transparent Grid background keeps the whole area
            // clickable, including gaps around the content.
            var template = new ControlTemplate(typeof(Button));
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.SetValue(Grid.BackgroundProperty, Brushes.Transparent);
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(contentPresenter);
            template.VisualTree = grid;
            _grantButton.Template = template;
            
            // The async void handler catches everything itself, because an exception escaping an
            // async void method would surface on the dispatcher and could take down the app.
            _grantButton.Click += async (s, e) =>
            {
                try
                {
                    await _requestAction();
                    
                    // Pauses 500 ms after the request returns before rechecking.
                    await Task.Delay(500);
                    
                    // Rechecking all permissions, not just this one, lets any row whose state
                    // changed update through its PropertyChanged subscription.
                    PermissionManager.Instance.CheckAllPermissions();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"[PERMISSIONS_VIEW] Error requesting permission: {label}");
                }
            };
            
            // Fills the status area before it is placed in the header grid; the fields this call
            // checks were all assigned above, so the guard passes.
            UpdatePermissionStatus(isGranted);
            
            Grid.SetColumn(_statusContainer, 1);
            headerRow.Children.Add(_statusContainer);
            
            mainPanel.Children.Add(headerRow);
            
            var descriptionText = new TextBlock
            {
                Text = description,
                FontSize = 12,
                FontWeight = FontWeights.Light,
                Foreground = new SolidColorBrush(Color.FromRgb(167, 166, 171)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                LineHeight = 18
            };
            mainPanel.Children.Add(descriptionText);
            
            Child = mainPanel;
        }
        
        /// <summary>
        /// Redraws the status area from scratch: granted shows a badge holding a checkmark and the
        /// reused _statusText, otherwise the grant button.
        /// </summary>
        public void UpdatePermissionStatus(bool isGranted)
        {
            // Guards against calls before construction has created the status elements; such calls
            // do nothing.
            if (_statusText == null || _grantButton == null || _statusContainer == null)
            {
                return;
            }
            
            // Dispatcher.Invoke runs the redraw synchronously on the UI thread, so timer ticks,
            // manager events and the constructor can all call this method.
            Dispatcher.Invoke(() =>
            {
                // Clearing first detaches the old badge or button; every granted redraw builds a
                // new badge rather than reusing the previous one.
                _statusContainer.Children.Clear();
                
                if (isGranted)
                {
                    var checkmarkText = new TextBlock
                    {
                        Text = "✓",
                        FontSize = 12,
                        FontWeight = FontWeights.Medium,
                        Foreground = Brushes.Green,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0)
                    };
                    
                    var contentPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    contentPanel.Children.Add(checkmarkText);
                    
                    _statusText.Text = "Granted";
                    _statusText.Foreground = Brushes.Green;
                    _statusText.FontSize = 13;
                    _statusText.FontWeight = FontWeights.Medium;
                    _statusText.VerticalAlignment = VerticalAlignment.Center;
                    (_statusText.Parent as Panel)?.Children.Remove(_statusText);
                    contentPanel.Children.Add(_statusText);
                    
                    var statusBadge = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(26, 0, 255, 0)),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(12, 6, 12, 6),
                        Child = contentPanel,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    
                    _statusContainer.Children.Add(statusBadge);
                    // The button is already out of the tree after Clear; collapsing it also leaves
                    // it hidden if it is added again before being made visible.
                    _grantButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // After Clear the button has no parent, so adding it back is allowed; in this
                    // state _statusText is not shown at all.
                    _statusContainer.Children.Add(_grantButton);
                    _grantButton.Visibility = Visibility.Visible;
                }
            });
        }
    }
}
