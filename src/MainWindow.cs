/*
 * Builds the main window: a header with a connection dot and a connect button, one tab per
 * discovered feature, and a bottom status bar that the shared HostContext writes into. Every tab
 * is built against the same _ctx, so all tabs share its connection, settings and license state. On
 * load the window connects without launching the drawing application; the button connects with
 * launching. A successful connection starts a one-second metrics refresh. The license is refreshed
 * on load and every 20 minutes, and each license change enables or locks the tabs. Keyboard
 * shortcuts go through ShortcutService, which is handed the window, the tabs and a live license
 * check.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Illustrator2BrisaRa.App
{
    internal sealed class MainWindow : Window
    {
        /// <summary>
        /// Internal so the screenshot code can step through SelectedIndex and count the tabs.
        /// </summary>
        internal readonly TabControl Tabs = new TabControl { Margin = new Thickness(14, 0, 14, 0) };
        /// <summary>
        /// The single context for this window; every tab's Build receives it, and its StatusSink
        /// feeds _status.
        /// </summary>
        private readonly HostContext _ctx = new HostContext();
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(18, 8, 18, 8), TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        private readonly TextBlock _connText = new TextBlock { Text = "Bağlı değil", Foreground = Theme.MutedBrush, VerticalAlignment = VerticalAlignment.Center };
        private readonly System.Windows.Shapes.Ellipse _dot = new System.Windows.Shapes.Ellipse
        {
            Width = 9, Height = 9, Margin = new Thickness(0, 0, 7, 0),
            Fill = System.Windows.Media.Brushes.Silver, VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// Runs only while connected: Connect starts it on success and stops it on any failure.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(1000) };

        internal MainWindow()
        {
            Title = "Illustrator2BrisaRa";
            Width = 880; Height = 860; MinWidth = 700; MinHeight = 520;
            Theme.Style(this);
            // Owner and StatusSink are set before any tab is built, so a tab that reports status
            // or opens dialogs during Build already has them. The error flag only picks the brush.
            _ctx.Owner = this;
            _ctx.StatusSink = (text, error) =>
            {
                _status.Text = text;
                _status.Foreground = error ? Theme.BadBrush : Theme.MutedBrush;
            };

            var rootPanel = new DockPanel();

            var logo = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = Theme.AccentBrush, Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock { Text = "Ai", Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = FontWeights.Bold, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = "BrisaRa", FontSize = 15, FontWeight = FontWeights.SemiBold });
            titles.Children.Add(new TextBlock { Text = "Adobe Illustrator araçları", FontSize = 11.5, Foreground = Theme.MutedBrush });

            var connect = new Button { Content = "Bağlan / Illustrator'ı Başlat", Height = 32, Margin = new Thickness(14, 0, 0, 0) };
            connect.Click += (_, __) => Connect(true);
            var connPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            connPanel.Children.Add(_dot);
            connPanel.Children.Add(_connText);
            connPanel.Children.Add(connect);

            var grid = new Grid { Margin = new Thickness(18, 12, 18, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(logo); left.Children.Add(titles);
            grid.Children.Add(left);
            Grid.SetColumn(connPanel, 1);
            grid.Children.Add(connPanel);

            var header = new Border
            {
                Child = grid, Background = System.Windows.Media.Brushes.White,
                BorderBrush = Theme.LineBrush,
                BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 12)
            };
            // The header and status bar are added to the DockPanel before Tabs, because the last
            // child fills the remaining space. If Tabs were added earlier, it would dock left and
            // the status bar would not fill the bottom.
            DockPanel.SetDock(header, Dock.Top);
            rootPanel.Children.Add(header);

            var status = new Border
            {
                Child = _status, Background = System.Windows.Media.Brushes.White,
                BorderBrush = Theme.LineBrush,
                BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 12, 0, 0)
            };
            DockPanel.SetDock(status, Dock.Bottom);
            rootPanel.Children.Add(status);

            // Each Build is guarded so one failing feature does not stop the rest; that tab shows
            // its title and the exception message instead.
            foreach (var tab in FeatureTab.Discover())
            {
                UIElement content;
                try { content = tab.Build(_ctx); }
                catch (Exception ex)
                {
                    content = new TextBlock
                    {
                        Text = tab.Title + " yüklenemedi: " + ex.Message, Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap,
                    };
                }
                Tabs.Items.Add(new TabItem
                {
                    Header = tab.Title,
                    Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Foreground = Theme.TextBrush, Content = content },
                });
            }
            rootPanel.Children.Add(Tabs);
            Content = rootPanel;

            // A delegate is passed rather than a value, so every shortcut reads the license state
            // at the time of the key press.
            ShortcutService.LicenseOk = () => _ctx.LicenseActive;
            ShortcutService.Window = this;
            ShortcutService.Tabs = Tabs;
            ShortcutService.Dir = _ctx.Dir;
            ShortcutService.Load();
            foreach (string error in ShortcutService.Apply()) _ctx.Status(error, true);
            for (int digit = 1; digit <= 9; digit++)
            {
                // Copied into a loop-local so each lambda captures its own value: digit 3 gives
                // index 2 and Key.D3. Key.D1 + index relies on D1 to D9 being consecutive Key
                // values.
                int index = digit - 1;
                InputBindings.Add(new System.Windows.Input.KeyBinding(new RelayCommand(() => ShortcutService.SelectByIndex(index)),
                    System.Windows.Input.Key.D1 + index, System.Windows.Input.ModifierKeys.Control));
            }
            // Ctrl+0 reads the tab count at press time, so with 12 tabs it selects index 11.
            InputBindings.Add(new System.Windows.Input.KeyBinding(new RelayCommand(() => ShortcutService.SelectByIndex(Tabs.Items.Count - 1)),
                System.Windows.Input.Key.D0, System.Windows.Input.ModifierKeys.Control));
            InputBindings.Add(new System.Windows.Input.KeyBinding(new RelayCommand(() =>
            {
                // F5 and the timer both report refresh errors in the status bar instead of letting
                // them escape the handler.
                try { _ctx.RefreshMetrics(); } catch (Exception ex) { _ctx.Status(ex.Message, true); }
            }), System.Windows.Input.Key.F5, System.Windows.Input.ModifierKeys.None));
            Closed += (_, __) => ShortcutService.Dispose();

            _timer.Tick += (_, __) =>
            {
                try { _ctx.RefreshMetrics(); }
                catch (Exception ex) { _ctx.Status(ex.Message, true); }
            };

            _ctx.LicenseChanged += ApplyLicense;
            // Runs whether or not the application is connected, and skips the refresh while no API
            // key is set.
            var licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(20) };
            licenseTimer.Tick += (_, __) => { if (!string.IsNullOrWhiteSpace(_ctx.Settings.ApiKey)) _ctx.GuardAsync(_ctx.RefreshLicenseAsync); };
            licenseTimer.Start();
            // The startup connect passes false, so opening this window never starts the drawing
            // application by itself.
            Loaded += (_, __) => { Connect(false); _ctx.GuardAsync(_ctx.RefreshLicenseAsync); };
        }

        // Kilitlenmiş sekme seçiliyse Ayarlar'a döner.
        private void ApplyLicense()
        {
            // Tabs are matched by their header text. With a license every tab is enabled; without
            // one, only "Ayarlar" and "Güncelleme" stay usable, so renaming those titles would
            // lock them too.
            bool locked = !_ctx.LicenseActive;
            foreach (var item in Tabs.Items)
            {
                if (!(item is TabItem t)) continue;
                string title = Convert.ToString(t.Header);
                t.IsEnabled = !locked || title == "Ayarlar" || title == "Güncelleme";
            }
            // Selection moves only if the current tab became disabled; if no "Ayarlar" tab exists,
            // it stays where it is.
            if (locked && Tabs.SelectedItem is TabItem cur && !cur.IsEnabled)
            {
                foreach (var item in Tabs.Items)
                    if (item is TabItem t && Convert.ToString(t.Header) == "Ayarlar")
                    { Tabs.SelectedItem = t; break; }
            }
        }

        /// <summary>
        /// launch is true only from the header button.
        /// </summary>
        private void Connect(bool launch)
        {
            try
            {
                _ctx.Ai.Connect(launch);
                _dot.Fill = Theme.GoodBrush;
                _connText.Text = "Illustrator " + _ctx.Ai.Version + " bağlı";
                _connText.Foreground = Theme.TextBrush;
                _ctx.Status("Illustrator " + _ctx.Ai.Version + " bağlı.", false);
                _timer.Start();
                _ctx.RefreshMetrics();
            }
            catch (Exception ex)
            {
                _timer.Stop();
                // Connect may fail after connecting, for example in RefreshMetrics. The indicator
                // is then left green and the real message is shown; only a real disconnect resets
                // it to grey.
                if (!_ctx.Ai.Connected)
                {
                    _dot.Fill = System.Windows.Media.Brushes.Silver;
                    _connText.Text = "Bağlı değil";
                    _connText.Foreground = Theme.MutedBrush;
                }
                // The message is marked as an error only for a failed launch from the button. The
                // silent startup attempt shows a muted hint instead.
                _ctx.Status(_ctx.Ai.Connected ? ex.Message : "Illustrator'a bağlı değil. Illustrator'ı açın ya da düğmeye basın.", !_ctx.Ai.Connected && launch);
            }
        }
    }
}
