/*
 * Runs the main window of the tunnel utility. It loads a saved UserConfig into the controls, sends
 * connect and disconnect requests to a TunnelManager, and repaints the switch, status texts,
 * sidebar dot and copy button whenever the manager raises OnStateChanged. Every settings handler
 * edits the same _config object and saves it through ConfigManager.SaveConfig right away, so
 * _config is the state that all three tabs share. The tray icon, the close button and the Closing
 * handler choose between hiding to the tray and shutting down, and _isExplicitExit tells them
 * apart. Each log message is appended to a file in the user profile, and the file size on the info
 * tab is refreshed.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

using System.Windows.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using Button = System.Windows.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace MisaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owns the tunnel. Its OnLog and OnStateChanged events are subscribed in the constructor,
        /// and they are the only way the window learns that the tunnel state has changed.
        /// </summary>
        private readonly TunnelManager _tunnelManager;
        /// <summary>
        /// Loaded once in the constructor. Handlers change it in place and save it after each
        /// change, so the file on disk follows every edit.
        /// </summary>
        private UserConfig _config;
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Ticks once a second only to redraw TxtUptime. StartTunnel starts it after a session is
        /// obtained, and the Disconnected state stops it.
        /// </summary>
        private DispatcherTimer _uptimeTimer;
        /// <summary>
        /// Replaced on each ShowSettingsFeedback call, which stops the previous instance first.
        /// </summary>
        private DispatcherTimer _feedbackTimer;
        /// <summary>
        /// Set when StartTunnel receives a session; the uptime display counts from this moment.
        /// </summary>
        private DateTime _connectTime;

        /// <summary>
        /// The same folder that BtnOpenConfigFolder_Click opens, so the log sits next to the
        /// config.
        /// </summary>
        private static readonly string LogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".misadex");
        private static readonly string LogFilePath = Path.Combine(LogDir, "misadex.log");

        /// <summary>
        /// Uses the icon embedded in the running executable. If extraction throws or returns null,
        /// it falls back to the generic system application icon, so the tray never gets a null
        /// icon.
        /// </summary>
        public static System.Drawing.Icon GetTrayIcon()
        {
            try
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (icon != null) return icon;
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }
        
        /// <summary>
        /// Set on every deliberate exit path before shutdown, so MainWindow_Closing does not cancel
        /// the close and hide the window to the tray instead.
        /// </summary>
        private bool _isExplicitExit = false;
        /// <summary>
        /// True while the constructor fills the controls from the config. The protocol and port
        /// change handlers check it, so loading values into the controls does not save them
        /// straight back or write log lines.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Both credential flags start hidden and are reset to hidden every time the settings tab
        /// is opened.
        /// </summary>
        private bool _isSettingsClientIdVisible = false;
        private bool _isSettingsTokenVisible = false;

        /// <summary>
        /// Mirrors the isOnline argument of the last SetWarpSwitchVisual call. The hover handlers
        /// read it so they leave the lit switch alone.
        /// </summary>
        private bool _isOnline = false;

        public MainWindow()
        {
            InitializeComponent();
            
            // The events are wired before any connect can start, so the first state change and log
            // line are not missed.
            _tunnelManager = new TunnelManager();
            _tunnelManager.OnLog += AppendLog;
            _tunnelManager.OnStateChanged += HandleStateChanged;

            // The config has to be loaded before ApplyConfigToUi, and _isInitializing is cleared
            // only after it, so the handlers fired by filling the controls return early.
            _config = ConfigManager.LoadConfig();
            ApplyConfigToUi();
            _isInitializing = false;

            InitSystemTray();
            UpdateLogStatus();

            // configura o timer de uptime
            _uptimeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Does nothing unless the state is Connected, so a tick after a disconnect leaves the
            // old text alone. Worked example: an elapsed time of 26 h 3 min 7 s gives
            // (int)TotalHours = 26, so the text is "26:03:07"; hours do not wrap at 24.
            _uptimeTimer.Tick += (s, e) =>
            {
                if (_tunnelManager.State == TunnelState.Connected)
                {
                    var elapsed = DateTime.Now - _connectTime;
                    TxtUptime.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
                }
            };

            // janela ao fechar
            this.Closing += MainWindow_Closing;

            AppendLog($"[{DateTime.Now:HH:mm:ss}] [ready] misadex started.");

            // The start is queued on the dispatcher, so it runs after the constructor returns. It
            // then waits 500 ms more before calling StartTunnel.
            if (_config.auto_connect)
            {
                this.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await Task.Delay(500);
                    StartTunnel();
                }));
            }
        }

        private void InitSystemTray()
        {
            // A Windows Forms tray icon, made visible at once, so it shows even while the window
            // is open.
            _notifyIcon = new NotifyIcon
            {
                Text = "misadex",
                Visible = true,
                Icon = GetTrayIcon()
            };

            var ctxMenu = new ContextMenuStrip();
            // Shows the window, sets it back to Normal and activates it, in the same order as
            // RestoreWindow.
            ctxMenu.Items.Add("open window", null, (s, e) => { this.Show(); this.WindowState = WindowState.Normal; this.Activate(); });
            ctxMenu.Items.Add(new ToolStripSeparator());
            
            // The UI is not touched here; the visuals change through the OnStateChanged events
            // that the disconnect raises.
            ctxMenu.Items.Add("stop tunnel", null, async (s, e) => {
                await _tunnelManager.DisconnectAsync(true);
            });
            
            // Sets _isExplicitExit first so the Closing handler lets the window close, and waits
            // for the tunnel to disconnect before shutting the application down.
            ctxMenu.Items.Add("exit", null, async (s, e) => {
                _isExplicitExit = true;
                _notifyIcon.Visible = false;
                await _tunnelManager.DisconnectAsync(true);
                System.Windows.Application.Current.Shutdown();
            });
            
            _notifyIcon.ContextMenuStrip = ctxMenu;
            
            _notifyIcon.DoubleClick += (s, e) =>
            {
                this.Show();
                this.WindowState = WindowState.Normal;
                this.Activate();
            };
        }

        #region Interface Core

        /// <summary>
        /// Copies _config into the settings and info controls. It runs at startup, after a
        /// successful connect, after a save and after an account reset. A port of 0 or less shows
        /// as 8080, the same default that StartTunnel uses.
        /// </summary>
        private void ApplyConfigToUi()
        {
            int activePort = _config.last_local_port > 0 ? _config.last_local_port : 8080;
            TxtSettingsLocalPort.Text = activePort.ToString();

            // Maps the stored protocol to a combo index; the indexes must match the order of the
            // ComboBoxItems. Example: "TCP" becomes "tcp" and index 1. Null or any unknown value
            // gives index 0, tcp + udp.
            string proto = (_config.last_protocol ?? "both").ToLower();
            if (proto == "tcp") ComboProtocol.SelectedIndex = 1;
            else if (proto == "udp") ComboProtocol.SelectedIndex = 2;
            else ComboProtocol.SelectedIndex = 0; // both

            TxtInfoClientId.Text = !string.IsNullOrEmpty(_config.client_id) ? _config.client_id : "not registered (auto)";
            TxtInfoPort.Text = _config.remote_port > 0 ? _config.remote_port.ToString() : "assigned by server";
            
            // The text boxes show an empty string for a null credential; BtnSaveSettings_Click
            // turns blank text back into null.
            TxtSettingsClientId.Text = _config.client_id ?? "";
            TxtSettingsToken.Text = _config.token ?? "";
            ChkMinimizeToTray.IsChecked = _config.minimize_to_tray;
            ChkAutoConnect.IsChecked = _config.auto_connect;
            ChkHidePublicAddress.IsChecked = _config.hide_public_address;

            // Blur and the eye icons are reapplied from the current flags. ApplyPrivacyModeVisuals
            // also sets the hide-address checkbox, so the checkbox always matches the saved flag.
            ApplyPrivacyModeVisuals();
            ApplySettingsCredentialsVisibility();
        }
        
        /// <summary>
        /// Stores the item's Tag ("both", "tcp" or "udp"), not its display text, because
        /// ApplyConfigToUi maps these Tag strings back to an index.
        /// </summary>
        private void ComboProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _config == null) return;
            
            if (ComboProtocol.SelectedItem is ComboBoxItem selected && selected.Tag != null)
            {
                _config.last_protocol = selected.Tag.ToString();
                ConfigManager.SaveConfig(_config);
                AppendLog($"[protocol] selected: {selected.Content}");
            }
        }

        /// <summary>
        /// The Tags "0", "1" and "2" come from the nav buttons. Every icon is greyed and every view
        /// collapsed first, then one is lit, so at most one view is visible. A Tag outside these
        /// three leaves every view collapsed.
        /// </summary>
        private void NavTab_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn && btn.Tag != null)) return;
            string tag = btn.Tag.ToString();

            var grayColor = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
            var whiteColor = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));

            IconTunnel.Fill = grayColor;
            IconSettings.Fill = grayColor;
            IconInfo.Fill = grayColor;

            ViewTunnel.Visibility = Visibility.Collapsed;
            ViewSettings.Visibility = Visibility.Collapsed;
            ViewInfo.Visibility = Visibility.Collapsed;

            if (tag == "0")
            {
                IconTunnel.Fill = whiteColor;
                ViewTunnel.Visibility = Visibility.Visible;
            }
            else if (tag == "1")
            {
                IconSettings.Fill = whiteColor;
                ViewSettings.Visibility = Visibility.Visible;
                // The client id and token are blurred again each time the settings tab is opened,
                // whatever was revealed before.
                _isSettingsClientIdVisible = false;
                _isSettingsTokenVisible = false;
                ApplySettingsCredentialsVisibility();
            }
            else if (tag == "2")
            {
                IconInfo.Fill = whiteColor;
                ViewInfo.Visibility = Visibility.Visible;
                // Re-reads the log file size so the info tab shows the current value when it is
                // opened.
                UpdateLogStatus();
            }
        }

        /// <summary>
        /// The window has no system chrome, so the custom title bar moves it with DragMove on a
        /// left-button press.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Reads the checkbox rather than _config.minimize_to_tray, so an unsaved tick still
        /// counts. Otherwise it hides the tray icon, disposes it, waits for the tunnel to
        /// disconnect and shuts down.
        /// </summary>
        private async void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (ChkMinimizeToTray.IsChecked == true)
            {
                this.Hide();
                ToastNotification.ShowToast("misadex", "application running in tray", RestoreWindow, false);
            }
            else
            {
                _isExplicitExit = true;
                if (_notifyIcon != null) { _notifyIcon.Visible = false; _notifyIcon.Dispose(); }
                await _tunnelManager.DisconnectAsync(true);
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Passed to the toasts as their activation callback; it brings a hidden or minimized
        /// window back to the front.
        /// </summary>
        private void RestoreWindow()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        /// <summary>
        /// Cancels the close and hides to the tray only when the tray option is ticked and no
        /// explicit exit is under way. Any other close disposes the tray icon and disconnects the
        /// tunnel; a close that no exit path started (Alt+F4, say) is held until the disconnect
        /// completes, then shuts down as the exit paths do.
        /// </summary>
        private async void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isExplicitExit && ChkMinimizeToTray.IsChecked == true)
            {
                e.Cancel = true;
                this.Hide();
                ToastNotification.ShowToast("misadex", "application minimized to tray", RestoreWindow, false);
            }
            else
            {
                e.Cancel = !_isExplicitExit;
                _isExplicitExit = true;
                if (_notifyIcon != null) { _notifyIcon.Visible = false; _notifyIcon.Dispose(); }
                await _tunnelManager.DisconnectAsync(true);
                if (e.Cancel) System.Windows.Application.Current.Shutdown();
            }
        }
        #endregion

        #region Formulário

        /// <summary>
        /// Rejects any input chunk that contains a non-digit. Example: typing "8a" as one
        /// composition is blocked as a whole. MaxLength 5 caps the box at five digits.
        /// </summary>
        private void TxtSettingsLocalPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Saves only ports from 1 to 65535. Example: "70000" or an empty box leaves the last saved
        /// port unchanged, with no message.
        /// </summary>
        private void TxtSettingsLocalPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing || _config == null) return;
            if (int.TryParse(TxtSettingsLocalPort.Text, out int port) && port >= 1 && port <= 65535)
            {
                _config.last_local_port = port;
                ConfigManager.SaveConfig(_config);
            }
        }

        /// <summary>
        /// Only sets the text; TxtSettingsLocalPort_TextChanged then validates the port and saves
        /// it.
        /// </summary>
        private void Preset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                TxtSettingsLocalPort.Text = btn.Tag.ToString();
            }
        }

        /// <summary>
        /// Connected or Connecting leads to a disconnect; Disconnected, Disconnecting and Error
        /// lead to a new start. SetWarpSwitchVisual disables this button during Connecting and
        /// Disconnecting.
        /// </summary>
        private async void BtnToggleTunnel_Click(object sender, RoutedEventArgs e)
        {
            if (_tunnelManager.State == TunnelState.Connected || _tunnelManager.State == TunnelState.Connecting)
            {
                await _tunnelManager.DisconnectAsync(true);
            }
            else
            {
                StartTunnel();
            }
        }

        /// <summary>
        /// Uses the saved port, falling back to 8080, and the saved protocol, falling back to
        /// "both". It passes the stored client_id and token, which are null for a new account.
        /// </summary>
        private async void StartTunnel()
{
    int port = _config.last_local_port > 0 ? _config.last_local_port : 8080;
    string protocol = _config.last_protocol ?? "both";

    try 
    {
        ConnectResponse session = await _tunnelManager.ConnectAsync(port, protocol, _config.client_id, _config.token);

        // A null session saves nothing, and the timer and toast stay off; the status visuals still
        // follow from the manager's state events.
        if (session != null)
        {
            // The server's id, token and remote port replace the stored ones, so the next
            // connection reuses this account. ApplyConfigToUi then shows the new values on the
            // info tab.
            _config.client_id = session.client_id;
            _config.token = session.token;
            _config.remote_port = session.remote_port;
            ConfigManager.SaveConfig(_config);
            ApplyConfigToUi();
            
            // The start time has to be set before the timer starts, or the first tick would count
            // from an old time.
            _connectTime = DateTime.Now;
            _uptimeTimer.Start();

            // Passes the blur setting to the toast, so the toast can hide the address as the
            // window does.
            bool isPrivacyActive = _config != null && _config.hide_public_address;
            ToastNotification.ShowToast("tunnel online", $"public address: {session.server_host}:{session.remote_port}", RestoreWindow, isPrivacyActive);
        }
    }
    catch (Exception ex)
    {
        // These texts are written directly; the next state change event overwrites them, since
        // every case resets TxtStatusSub.
        TxtStatusTitle.Text = "connection error";
        TxtStatusSub.Text = ex.Message.ToLowerInvariant();
        AppendLog("[error] " + ex.Message.ToLowerInvariant());
    }
}

        /// <summary>
        /// Dispatcher.Invoke runs the update on the window's UI thread and blocks the caller until
        /// it is done, so the event may be raised from any thread. Each case sets the same group of
        /// controls, so no state leaves stale text from the one before.
        /// </summary>
        private void HandleStateChanged(TunnelState state)
        {
            this.Dispatcher.Invoke(() =>
            {
                switch (state)
                {
                    // The only case that stops the uptime timer; it also re-enables protocol
                    // choice for the next start.
                    case TunnelState.Disconnected:
                        SetWarpSwitchVisual(false, false);
                        SidebarStatusDot.Fill = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));
                        
                        TxtStatusTitle.Text = "disconnected";
                        TxtStatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                        TxtStatusSub.Text = "";
                        TxtPublicUrl.Text = "-";
                        TxtPublicUrl.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));
                        TxtRouteInfo.Text = "tunnel not running";

                        if (BtnCopyUrl != null) { BtnCopyUrl.IsEnabled = false; BtnCopyUrl.Opacity = 0.3; }
                        TxtUptime.Visibility = Visibility.Collapsed;
                        _uptimeTimer.Stop();
                        ComboProtocol.IsEnabled = true;
                        break;

                    // A busy switch, with the button disabled, and a locked protocol choice while
                    // the manager connects.
                    case TunnelState.Connecting:
                        SetWarpSwitchVisual(false, true);
                        SidebarStatusDot.Fill = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));

                        TxtStatusTitle.Text = "connecting...";
                        TxtStatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));
                        TxtStatusSub.Text = "";
                        TxtPublicUrl.Text = "acquiring address...";
                        TxtPublicUrl.Foreground = new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96));
                        TxtRouteInfo.Text = "connecting to server...";

                        if (BtnCopyUrl != null) { BtnCopyUrl.IsEnabled = false; BtnCopyUrl.Opacity = 0.3; }
                        ComboProtocol.IsEnabled = false;
                        break;

                    case TunnelState.Connected:
                        SetWarpSwitchVisual(true, false);
                        SidebarStatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));

                        TxtStatusTitle.Text = "connected";
                        TxtStatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                        TxtStatusSub.Text = "";

                        if (_tunnelManager.ActiveSession != null)
                        {
                            string address = $"{_tunnelManager.ActiveSession.server_host}:{_tunnelManager.ActiveSession.remote_port}";
                            TxtPublicUrl.Text = address;
                            TxtPublicUrl.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                            TxtRouteInfo.Text = $"{address} -> 127.0.0.1:{_config.last_local_port}";

                            if (BtnCopyUrl != null) { BtnCopyUrl.IsEnabled = true; BtnCopyUrl.Opacity = 1.0; }
                            // Reapplied because the address text has just changed; the blur is an
                            // effect on the control, not on the text.
                            ApplyPrivacyModeVisuals();
                        }
                        // Only the display is shown here; the timer itself is started in
                        // StartTunnel.
                        TxtUptime.Visibility = Visibility.Visible;
                        ComboProtocol.IsEnabled = false;
                        break;

                    // Shows the busy switch; protocol choice stays locked until Disconnected or
                    // Error.
                    case TunnelState.Disconnecting:
                        SetWarpSwitchVisual(false, true);
                        SidebarStatusDot.Fill = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));

                        TxtStatusTitle.Text = "stopping...";
                        TxtStatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78));
                        TxtStatusSub.Text = "";
                        TxtPublicUrl.Text = "-";
                        TxtPublicUrl.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));
                        TxtRouteInfo.Text = "stopping tunnel...";

                        if (BtnCopyUrl != null) { BtnCopyUrl.IsEnabled = false; BtnCopyUrl.Opacity = 0.3; }
                        ComboProtocol.IsEnabled = false;
                        break;

                    // The switch goes back to idle and stays enabled, so the user can try again at
                    // once.
                    case TunnelState.Error:
                        SetWarpSwitchVisual(false, false);
                        SidebarStatusDot.Fill = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));

                        TxtStatusTitle.Text = "connection error";
                        TxtStatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
                        TxtStatusSub.Text = "";
                        TxtPublicUrl.Text = "-";
                        TxtPublicUrl.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));
                        TxtRouteInfo.Text = "connection error";

                        if (BtnCopyUrl != null) { BtnCopyUrl.IsEnabled = false; BtnCopyUrl.Opacity = 0.3; }
                        ComboProtocol.IsEnabled = true;
                        break;
                }
            });
        }

        #endregion

        #region Controle

        /// <summary>
        /// Before the window has loaded, the thumb jumps straight to its place, for example for the
        /// state applied at startup. After that it slides over 220 ms with an ease-out; a new
        /// BeginAnimation replaces any slide still running.
        /// </summary>
        private void AnimateThumb(double targetX)
        {
            if (ThumbTransform == null) return;

            if (!this.IsLoaded)
            {
                ThumbTransform.X = targetX;
                return;
            }

            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = targetX,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                }
            };

            ThumbTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
        }

        /// <summary>
        /// There are three looks: online puts the thumb at 44, the right end, with a white track
        /// and a black thumb; busy puts it at 22, midway, in grey; idle puts it at 0 with dark
        /// colors.
        /// </summary>
        private void SetWarpSwitchVisual(bool isOnline, bool isBusy)
        {
            _isOnline = isOnline;

            if (BtnWarpToggle != null)
            {
                // Disabled while busy, so repeated clicks cannot start a second connect or
                // disconnect mid-transition.
                BtnWarpToggle.IsEnabled = !isBusy;
            }

            if (SwitchTrack == null || SwitchThumb == null) return;

            if (isOnline)
            {
                AnimateThumb(44);
                SwitchTrack.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                SwitchTrack.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                SwitchThumb.Fill = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
            }
            else
            {
                if (isBusy)
                {
                    AnimateThumb(22);
                    SwitchTrack.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
                    SwitchTrack.BorderBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));
                    SwitchThumb.Fill = new SolidColorBrush(Color.FromRgb(0xB4, 0xB4, 0xB4));
                }
                else
                {
                    AnimateThumb(0);
                    SwitchTrack.Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16));
                    SwitchTrack.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
                    SwitchThumb.Fill = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
                }
            }
        }

        /// <summary>
        /// A hover highlight only in the idle, enabled state; the online and busy colors are left
        /// untouched.
        /// </summary>
        private void BtnWarpToggle_MouseEnter(object sender, MouseEventArgs e)
        {
            if (BtnWarpToggle == null || SwitchTrack == null || SwitchThumb == null) return;
            
            if (!_isOnline && BtnWarpToggle.IsEnabled)
            {
                SwitchTrack.BorderBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));
                SwitchThumb.Fill = new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C));
            }
        }

        private void BtnWarpToggle_MouseLeave(object sender, MouseEventArgs e)
        {
            if (BtnWarpToggle == null || SwitchTrack == null || SwitchThumb == null) return;

            // Restores exactly the idle colors set in SetWarpSwitchVisual; the two places must
            // stay in sync.
            if (!_isOnline && BtnWarpToggle.IsEnabled)
            {
                SwitchTrack.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
                SwitchThumb.Fill = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
            }
        }
        #endregion

        #region Info e Configurações

        /// <summary>
        /// Works only while Connected. It copies TxtPublicUrl.Text, the real address even when it
        /// is blurred. It finds "txtBtn" inside the button template and shows "copied" for 1.5 s;
        /// the timer stops itself after one tick.
        /// </summary>
        private void BtnCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            if (_tunnelManager == null || _tunnelManager.State != TunnelState.Connected) return;
            
            string currentUrl = TxtPublicUrl.Text;
            if (!string.IsNullOrEmpty(currentUrl) && currentUrl != "—")
            {
                System.Windows.Clipboard.SetText(currentUrl);
                
                if (sender is System.Windows.Controls.Button btn)
                {
                    var template = btn.Template;
                    var txt = template?.FindName("txtBtn", btn) as System.Windows.Controls.TextBlock;
                    
                    if (txt != null)
                    {
                        string original = txt.Text;
                        txt.Text = "copied";
                        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                        timer.Tick += (s, ev) => 
                        {
                            txt.Text = original;
                            timer.Stop();
                        };
                        timer.Start();
                    }
                }
            }
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // The port is checked first, so an invalid port leaves every field of _config
            // unchanged.
            if (!int.TryParse(TxtSettingsLocalPort.Text, out int port) || port < 1 || port > 65535)
            {
                ShowSettingsFeedback("invalid port (1-65535)", true);
                return;
            }

            string cid = TxtSettingsClientId.Text.Trim();
            string tok = TxtSettingsToken.Text.Trim();
            
            _config.last_local_port = port;
            // Blank or whitespace-only text becomes null, which StartTunnel passes on as no
            // existing account.
            _config.client_id = string.IsNullOrEmpty(cid) ? null : cid;
            _config.token = string.IsNullOrEmpty(tok) ? null : tok;
            _config.minimize_to_tray = ChkMinimizeToTray.IsChecked == true;
            _config.auto_connect = ChkAutoConnect.IsChecked == true;
            _config.hide_public_address = ChkHidePublicAddress.IsChecked == true;

            ConfigManager.SaveConfig(_config);
            ApplyConfigToUi();
            
            // A null client id logs as "new account".
            AppendLog($"[settings] saved: port {port}, {_config.client_id ?? "new account"}");
            ShowSettingsFeedback("settings saved", false);
        }

        /// <summary>
        /// Blurs the address texts, route text, port and client id with slightly different radii,
        /// and swaps the card's eye icon and tooltip. The text stays in the controls, so copying
        /// still gets the real value.
        /// </summary>
        private void ApplyPrivacyModeVisuals()
        {
            bool isActive = _config != null && _config.hide_public_address;

            if (isActive)
            {
                TxtPublicUrl.Effect = new BlurEffect { Radius = 10, RenderingBias = RenderingBias.Performance };
                TxtStatusSub.Effect = new BlurEffect { Radius = 9, RenderingBias = RenderingBias.Performance };
                TxtRouteInfo.Effect = new BlurEffect { Radius = 8, RenderingBias = RenderingBias.Performance };
                TxtInfoPort.Effect = new BlurEffect { Radius = 7, RenderingBias = RenderingBias.Performance };
                
                if (TxtInfoClientId != null)
                    TxtInfoClientId.Effect = new BlurEffect { Radius = 8, RenderingBias = RenderingBias.Performance };
                    
                if (PathCardEyeOpen != null)
                    PathCardEyeOpen.Visibility = Visibility.Collapsed;
                    
                if (PathCardEyeClosed != null)
                    PathCardEyeClosed.Visibility = Visibility.Visible;
                    
                if (BtnCardPrivacy != null)
                    BtnCardPrivacy.ToolTip = "show address";

                // Setting IsChecked from code does not raise Click, so this sync does not call
                // ChkHidePublicAddress_Click again.
                if (ChkHidePublicAddress != null) ChkHidePublicAddress.IsChecked = true;
            }
            else
            {
                TxtPublicUrl.Effect = null;
                TxtStatusSub.Effect = null;
                TxtRouteInfo.Effect = null;
                TxtInfoPort.Effect = null;
                
                if (TxtInfoClientId != null)
                    TxtInfoClientId.Effect = null;
                    
                if (PathCardEyeOpen != null)
                    PathCardEyeOpen.Visibility = Visibility.Visible;
                    
                if (PathCardEyeClosed != null)
                    PathCardEyeClosed.Visibility = Visibility.Collapsed;

                if (BtnCardPrivacy != null)
                    BtnCardPrivacy.ToolTip = "hide address (blur)";

                if (ChkHidePublicAddress != null) ChkHidePublicAddress.IsChecked = false;
            }
        }

        /// <summary>
        /// Each credential box is blurred unless its flag is set. The open-eye icon shows only when
        /// the value is revealed, and the tooltip names the action the next click will do.
        /// </summary>
        private void ApplySettingsCredentialsVisibility()
        {
            if (TxtSettingsClientId != null)
            {
                TxtSettingsClientId.Effect = _isSettingsClientIdVisible 
                    ? null 
                    : new BlurEffect { Radius = 10, RenderingBias = RenderingBias.Performance };
                    
                if (PathClientIdEyeOpen != null)
                    PathClientIdEyeOpen.Visibility = _isSettingsClientIdVisible ? Visibility.Visible : Visibility.Collapsed;
                    
                if (PathClientIdEyeClosed != null)
                    PathClientIdEyeClosed.Visibility = _isSettingsClientIdVisible ? Visibility.Collapsed : Visibility.Visible;

                if (BtnToggleClientId != null)
                    BtnToggleClientId.ToolTip = _isSettingsClientIdVisible ? "hide client id" : "show client id";
            }

            if (TxtSettingsToken != null)
            {
                TxtSettingsToken.Effect = _isSettingsTokenVisible 
                    ? null 
                    : new BlurEffect { Radius = 10, RenderingBias = RenderingBias.Performance };
                    
                if (PathTokenEyeOpen != null)
                    PathTokenEyeOpen.Visibility = _isSettingsTokenVisible ? Visibility.Visible : Visibility.Collapsed;
                    
                if (PathTokenEyeClosed != null)
                    PathTokenEyeClosed.Visibility = _isSettingsTokenVisible ? Visibility.Collapsed : Visibility.Visible;

                if (BtnToggleToken != null)
                    BtnToggleToken.ToolTip = _isSettingsTokenVisible ? "hide token" : "show token";
            }
        }
        
        private void BtnToggleClientId_Click(object sender, RoutedEventArgs e)
        {
            _isSettingsClientIdVisible = !_isSettingsClientIdVisible;
            ApplySettingsCredentialsVisibility();
        }

        private void BtnToggleToken_Click(object sender, RoutedEventArgs e)
        {
            _isSettingsTokenVisible = !_isSettingsTokenVisible;
            ApplySettingsCredentialsVisibility();
        }

        /// <summary>
        /// The card's eye button flips the same saved flag as the checkbox, so both controls and
        /// the blur stay in step.
        /// </summary>
        private void BtnTogglePrivacy_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;
            _config.hide_public_address = !_config.hide_public_address;
            ConfigManager.SaveConfig(_config);
            ApplyPrivacyModeVisuals();
            AppendLog($"[privacy] address blur mode: {(_config.hide_public_address ? "on" : "off")}");
        }

        private void ChkHidePublicAddress_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;
            // Click fires after the toggle, so IsChecked already holds the new value.
            _config.hide_public_address = ChkHidePublicAddress.IsChecked == true;
            ConfigManager.SaveConfig(_config);
            ApplyPrivacyModeVisuals();
            AppendLog($"[privacy] address blur mode: {(_config.hide_public_address ? "on" : "off")}");
        }

        /// <summary>
        /// Clears the saved id, token and remote port only; a running tunnel is not touched. The
        /// next StartTunnel passes nulls.
        /// </summary>
        private void BtnResetAccount_Click(object sender, RoutedEventArgs e)
        {
            _config.client_id = null;
            _config.token = null;
            _config.remote_port = 0;
            
            ConfigManager.SaveConfig(_config);
            ApplyConfigToUi();
            AppendLog("[settings] account reset (new id on next launch)");
            ShowSettingsFeedback("account reset (new id on next launch)", false);
        }

        private void ShowSettingsFeedback(string text, bool isError)
        {
            TxtSettingsFeedback.Text = text;
            TxtSettingsFeedback.Foreground = isError 
                ? new SolidColorBrush(Color.FromRgb(0xDC, 0x64, 0x64)) 
                : new SolidColorBrush(Color.FromRgb(0xA0, 0xA0, 0xA0));
            TxtSettingsFeedback.Visibility = Visibility.Visible;
            
            // The earlier timer is stopped so it cannot hide this new message early. The message
            // hides after 3 s and is red when isError is set.
            if (_feedbackTimer != null) _feedbackTimer.Stop();
            _feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _feedbackTimer.Tick += (s, ev) => { TxtSettingsFeedback.Visibility = Visibility.Collapsed; _feedbackTimer.Stop(); };
            _feedbackTimer.Start();
        }

        private void BtnOpenConfigFolder_Click(object sender, RoutedEventArgs e)
        {
            // Creates the folder if it is missing so Explorer always has something to open;
            // failures to launch Explorer are ignored.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".misadex");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            try { Process.Start("explorer.exe", folder); } catch { }
        }

        private void BtnOpenLogFile_Click(object sender, RoutedEventArgs e)
        {
            try { 
                if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir); 
                // Writes a header line first if the file is missing, so the viewer opens an
                // existing file.
                if (!File.Exists(LogFilePath)) File.WriteAllText(LogFilePath, $"misadex event log [{DateTime.Now}]\r\n", Encoding.UTF8);
                
                try {
                    // Tries the shell's default handler for the file and falls back to Notepad if
                    // that throws. Any other failure is shown in TxtLogStatus.
                    Process.Start(new ProcessStartInfo {
                        FileName = LogFilePath,
                        UseShellExecute = true
                    });
                } catch {
                    Process.Start("notepad.exe", LogFilePath);
                }
            } 
            catch (Exception ex) { 
                TxtLogStatus.Text = "error opening log file: " + ex.Message.ToLowerInvariant(); 
            }
        }

        private void BtnClearLogFile_Click(object sender, RoutedEventArgs e)
        {
            try { 
                if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);
                // Replaces the whole file with a single header line.
                File.WriteAllText(LogFilePath, $"misadex log cleared [{DateTime.Now}]\r\n", Encoding.UTF8);
                UpdateLogStatus();
                // Overrides the size text that UpdateLogStatus just wrote.
                TxtLogStatus.Text = "log cleared";
            } 
            catch (Exception ex) { 
                TxtLogStatus.Text = "error clearing log: " + ex.Message.ToLowerInvariant(); 
            }
        }

        /// <summary>
        /// Shows the size in kilobytes rounded to one decimal. Example: 1536 bytes / 1024 = 1.5,
        /// shown as "misadex.log (1.5 kb)". Any error while reading the file leaves only the plain
        /// name.
        /// </summary>
        private void UpdateLogStatus()
        {
            try {
                if (File.Exists(LogFilePath)) { 
                    FileInfo fi = new FileInfo(LogFilePath); 
                    double kb = Math.Round(fi.Length / 1024.0, 1); 
                    TxtLogStatus.Text = $"misadex.log ({kb} kb)"; 
                } else {
                    TxtLogStatus.Text = "misadex.log (ready)";
                }
            } catch {
                TxtLogStatus.Text = "misadex.log";
            }
        }

        /// <summary>
        /// File write errors are swallowed, so logging never throws into its callers, including the
        /// manager's OnLog event.
        /// </summary>
        private void AppendLog(string message)
        {
            try
            {
                if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);
                File.AppendAllText(LogFilePath, message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }

            // BeginInvoke queues the size refresh on the UI thread without blocking, whichever
            // thread called AppendLog.
            this.Dispatcher.BeginInvoke(new Action(() => {
                UpdateLogStatus();
            }));
        }
        #endregion
    }
}
