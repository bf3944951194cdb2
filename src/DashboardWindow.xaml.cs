/*
 * Runs the operator dashboard by polling the API for devices every 3 seconds and merging each one
 * into the bound Devices collection. New devices get a card and a background fetch of today's
 * history, trimmed to the last three hours. A known device is refreshed only when its reading
 * timestamp changes, and the new value is pushed to that device's WebView2 gauge after a short
 * random delay. Gauges are added to a shared dictionary keyed by device id once their page has
 * loaded, so a push before that does nothing. Each poll also updates the counters, health bar,
 * status line and a log capped at 50 lines, and any failure switches the header into an offline
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using System.Linq;
using MContainer = System.Windows.Controls.Grid;
using MBorder = System.Windows.Controls.Border;
using MButton = System.Windows.Controls.Button;
using MTextBox = System.Windows.Controls.TextBox;
using MColor = System.Windows.Media.Color;
using MColors = System.Windows.Media.Colors;
using MFontWeights = System.Windows.FontWeights;
using MThickness = System.Windows.Thickness;
using MCornerRadius = System.Windows.CornerRadius;
using MTextWrapping = System.Windows.TextWrapping;
using MHorizontalAlignment = System.Windows.HorizontalAlignment;
using MVerticalAlignment = System.Windows.VerticalAlignment;
using MOrientation = System.Windows.Controls.Orientation;
using MGridLength = System.Windows.GridLength;
using MGridUnitType = System.Windows.GridUnitType;
using MRowDefinition = System.Windows.Controls.RowDefinition;
using MColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Microsoft.Win32;
using System.Windows.Threading;
using MDispatcherTimer = System.Windows.Threading.DispatcherTimer;
using OceanMonitor2.Services;

namespace OceanMonitor2
{
    /// <summary>
    /// One line of the dashboard's system log; Color is the brush the log template binds.
    /// </summary>
    public class LogEntry
    {
        public string Time { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// Gray is only the default, since AddLog always assigns a colour for the level.
        /// </summary>
        public Brush Color { get; set; } = Brushes.Gray;
    }

    public partial class DashboardWindow : UserControl
    {
        private readonly ApiService _api;
        /// <summary>
        /// Cards persist across polls and are matched by DeviceId, so the same instances stay bound
        /// to their gauges and history; this class only adds to the collection.
        /// </summary>
        public ObservableCollection<DeviceCard> Devices { get; set; } = new();
        public ObservableCollection<LogEntry> SystemLog { get; set; } = new();
        private readonly MDispatcherTimer _timer;
        private readonly MDispatcherTimer _clock;
        /// <summary>
        /// Set on the first failed poll so the connection message box appears once per outage; any
        /// successful poll clears it.
        /// </summary>
        private bool _noNetShown;
        /// <summary>
        /// Maps a device id to the WebView2 showing its gauge. GaugeView_Loaded fills it after
        /// navigation completes, and PushGauge reads it.
        /// </summary>
        private readonly Dictionary<string, Microsoft.Web.WebView2.Wpf.WebView2> _gauges =
            new Dictionary<string, Microsoft.Web.WebView2.Wpf.WebView2>();

        public DashboardWindow(ApiService api)
        {
            InitializeComponent();
            _api  = api;
            UserLabel.Text = "OPERATOR: " + (_api.Username?.ToUpper() ?? "USER");
            DevicesList.ItemsSource = Devices;
            SystemLogList.ItemsSource = SystemLog;
            AddLog("INFO", "SCADA Console Initialized. Cold room matrix active.");
            AddLog("INFO", "Connecting to telemetry endpoint...");
            ApplyTranslations();
            // Loaded fires each time the page is shown again, and each time it triggers an
            // immediate poll instead of waiting for the first tick.
            Loaded += async (_, _) => await LoadDevices();
            _timer = new MDispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _timer.Tick += async (_, _) => await LoadDevices();

            _timer.Start();
            _clock = new MDispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
            _clock.Tick += (_, _) => ClockLabel.Text = DateTime.Now.ToString("HH:mm:ss");
            _clock.Start();
            // A page that replaces the dashboard unloads it; its timers stop with it, so a hidden
            // dashboard does not keep polling, and start again if it is shown once more.
            Unloaded += (_, _) => { _timer.Stop(); _clock.Stop(); };
            Loaded += (_, _) => { _timer.Start(); _clock.Start(); };
        }

        private void ApplyTranslations()
        {
            // A null from T means no translation exists, so the English text after ?? is shown.
            TitleText.Text        = AppSettings.T("dash.title")      ?? "OCEANREMOTE MONITOR";
            LblTotal.Text         = AppSettings.T("dash.total")      ?? "ASSIGNED NODES";
            LblOnline.Text        = AppSettings.T("dash.online")     ?? "ONLINE LINK";
            LblOffline.Text       = AppSettings.T("dash.offline")    ?? "OFFLINE ISOLATED";
            LblLastUpdate.Text    = AppSettings.T("dash.lastupdate") ?? "TELEMETRY CYCLE";
            BtnAlerts.Content     = AppSettings.T("dash.alerts")     ?? "ALERTS";
            BtnRefresh.Content    = AppSettings.T("dash.refresh")    ?? "POLL";
            BtnLogout.Content     = AppSettings.T("nav.logout")      ?? "LOGOUT";
        }

        private void AddLog(string level, string message)
        {
            // Any level not listed, such as "INFO", falls through to the blue default.
            var color = level switch
            {
                "ERR"  => MColor.FromRgb(239, 68, 68),
                "WARN" => MColor.FromRgb(251, 191, 36),
                "OK"   => MColor.FromRgb(16, 185, 129),
                _      => MColor.FromRgb(56, 189, 248),
            };
            // Newest entries go on top. The loop then trims from the bottom, so inserting a 51st
            // entry drops the oldest one.
            SystemLog.Insert(0, new LogEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Message = message, Color = new System.Windows.Media.SolidColorBrush(color) });
            while (SystemLog.Count > 50) SystemLog.RemoveAt(SystemLog.Count - 1);
        }

        private async void GaugeView_Loaded(object sender, RoutedEventArgs e)
        {
            // Only a WebView2 sender is handled; any other sender is ignored.
            if (sender is not Microsoft.Web.WebView2.Wpf.WebView2 wv) return;
            // Keeps the browser profile in a per-user folder rather than WebView2's default
            // location.
            string userFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OceanRemoteMonitor", "WebView2");
            // A null browser folder makes CreateAsync use the installed WebView2 runtime.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userFolder);
            await wv.EnsureCoreWebView2Async(env);
            wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wv.CoreWebView2.Settings.IsZoomControlEnabled = false;
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gauge.html");
            wv.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
            // The gauge is registered only after its page finishes loading, so setGauge is never
            // called before the page is ready. The card is taken from DataContext, and each
            // completed navigation registers the view again and pushes the current value.
            wv.NavigationCompleted += (_, _) =>
            {
                if (wv.DataContext is DeviceCard card)
                {
                    _gauges[card.DeviceId] = wv;
                    PushGauge(card);
                }
            };
        }

        private async void PushGauge(DeviceCard card)
        {
            // A card whose gauge is not registered yet is skipped. Its first value arrives through
            // the push made at NavigationCompleted.
            if (!_gauges.TryGetValue(card.DeviceId, out var wv)) return;
            if (wv.CoreWebView2 == null) return;
            // "ERR" becomes JavaScript null. Otherwise the displayed text is reused, which
            // LoadDevices formats in the current culture, so commas are turned into dots; for
            // example "-19,50" becomes -19.50.
            string value = card.TemperatureText == "ERR" ? "null" : card.TemperatureText.Replace(',', '.');
            // Invariant formatting always writes a dot. With the range -25.0 to -18.0 the script
            // is window.setGauge(-19.50, -25.0, -18.0).
            string min = card.TargetMin.ToString("F1", CultureInfo.InvariantCulture);
            string max = card.TargetMax.ToString("F1", CultureInfo.InvariantCulture);
            string script = $"window.setGauge({value}, {min}, {max});";
            // Script errors are ignored, so a failed gauge update leaves the UI unchanged.
            try { await wv.CoreWebView2.ExecuteScriptAsync(script); } catch { }
        }

        private async Task LoadDevices()
        {
            try
            {
                string json = await _api.GetDevicesAsync();
                // An empty body is thrown on purpose so it goes through the same offline handling
                // as a network error.
                if (string.IsNullOrWhiteSpace(json)) throw new Exception("Empty response");

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // GetProperty throws if "devices" is missing, and the catch below turns that into
                // the offline state.
                var list = root.GetProperty("devices");

                int online = 0, offline = 0, total = 0;
                var updated = new List<DeviceCard>();

                foreach (var d in list.EnumerateArray())
                {
                    total++;
                    // A missing or non-numeric temperature becomes null, which is shown as "ERR"
                    // and sent to the gauge as null.
                    double? temp = d.TryGetProperty("temperature", out var tempEl) && tempEl.ValueKind == JsonValueKind.Number ? tempEl.GetDouble() : (double?)null;
                    // Only the exact string "online" counts as online; every other status adds to
                    // the offline count.
                    bool isOnline = d.GetProperty("status").GetString() == "online";
                    if (isOnline) online++; else offline++;
                    // device_id and name are read with GetProperty, so one device without them
                    // makes the whole poll fail into the offline branch.
                    string id = d.GetProperty("device_id").GetString() ?? "";
                    string name = d.GetProperty("name").GetString() ?? "?";
                    string tempS = temp.HasValue ? $"{temp.Value:F2}" : "ERR";
                    // A missing or null timestamp becomes "", which still takes part in the change
                    // check below.
                    string ts = d.TryGetProperty("timestamp", out var ts_el) && ts_el.ValueKind != JsonValueKind.Null ? ts_el.GetString() ?? "" : "";

                    // Names that match none of the patterns keep this 0 to 4 range.
                    double t_min = 0.0;
                    double t_max = 4.0;
                    // The first matching pattern wins. Each check is case-insensitive and accepts
                    // the name with or without the accent.
                    if (name.Contains("Négative 1", StringComparison.OrdinalIgnoreCase) || name.Contains("Negative 1", StringComparison.OrdinalIgnoreCase))
                    {
                        t_min = -25.0; t_max = -18.0;
                    }
                    else if (name.Contains("Négative 2", StringComparison.OrdinalIgnoreCase) || name.Contains("Negative 2", StringComparison.OrdinalIgnoreCase))
                    {
                        t_min = -22.0; t_max = -15.0;
                    }
                    else if (name.Contains("Positive", StringComparison.OrdinalIgnoreCase))
                    {
                        t_min = 0.0; t_max = 4.0;
                    }
                    else if (name.Contains("Ingrédients", StringComparison.OrdinalIgnoreCase) || name.Contains("Ingredients", StringComparison.OrdinalIgnoreCase))
                    {
                        t_min = 4.0; t_max = 8.0;
                    }

                    // Cards are found by id, so a device is never added twice while it keeps the
                    // same id.
                    var existing = Devices.FirstOrDefault(x => x.DeviceId == id);
                    if (existing == null)
                    {
                        var newCard = new DeviceCard
                        {
                            DeviceId = id, Name = name,
                            IdBadge = $"NODE_{id.ToUpper()}",
                            TemperatureText = tempS, LastTimestamp = ts,
                            IsOnline = isOnline,
                            TargetMin = t_min, TargetMax = t_max,
                        };
                        newCard.RecordReading(temp);
                        Devices.Add(newCard);

                        // The history fetch is not awaited and catches its own errors, so a
                        // failure never affects the poll.
                        _ = FetchLast3HoursHistoryAsync(newCard);
                    }
                    else
                    {
                        // The online state is refreshed on every poll, even when no new reading
                        // arrived.
                        existing.IsOnline = isOnline;
                        // A reading counts as new only when the timestamp changed, so an unchanged
                        // value is not recorded twice. New cards are not added to updated, because
                        // their gauge is filled when its page loads.
                        if (existing.LastTimestamp != ts)
                        {
                            existing.LastTimestamp = ts;
                            existing.TemperatureText = tempS;
                            existing.RecordReading(temp);
                            updated.Add(existing);
                        }
                    }
                }

                var rng = new Random();
                foreach (var card in updated)
                {
                    // Next's upper bound is exclusive, so each push waits 80 to 449 ms and the
                    // gauges update in a staggered way.
                    int delay = rng.Next(80, 450);
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(delay);
                        // The delay runs on the thread pool, so PushGauge is sent back to the UI
                        // thread, which owns the WebView2.
                        Dispatcher.Invoke(() => PushGauge(card));
                    });
                }

                TotalLabel.Text = total.ToString();
                OnlineLabel.Text = online.ToString();
                OfflineLabel.Text = offline.ToString();
                LastUpdateLabel.Text = DateTime.Now.ToString("HH:mm:ss");

                // For example, 3 of 4 online gives 75, which shows "75%" with an amber bar. Only
                // 100 turns it green, and with no devices the value is 0.
                double pct = total > 0 ? (double)online / total * 100.0 : 0;
                SystemHealthBar.Value = pct;
                HealthPercentLabel.Text = $"{pct:F0}%";
                SystemHealthBar.Foreground = pct >= 100 ? new SolidColorBrush(MColor.FromRgb(16, 185, 129)) : new SolidColorBrush(MColor.FromRgb(251, 191, 36));

                // Only cards with a new timestamp are logged, so a quiet poll adds nothing to the
                // log.
                foreach (var item in updated)
                {
                    AddLog("OK", $"{item.Name}: {item.TemperatureText}°C ({item.StateBadgeText})");
                }

                // A successful poll re-arms the connection warning for the next outage.
                _noNetShown = false;
                StatusLine.Text = "TELEMETRY MATRIX SYNCHRONIZED";
                StatusLine.Foreground = new SolidColorBrush(MColor.FromRgb(16, 185, 129));
                StatusDot.Fill = new SolidColorBrush(MColor.FromRgb(16, 185, 129));
                TickerText.Text = $"LOG: {DateTime.Now:HH:mm:ss} - 3H Matrix Data Sync OK - Nodes [{online}/{total} Online].";
            }
            catch
            {
                // Covers network errors, invalid JSON and missing required properties alike. The
                // existing cards stay visible while the counters drop to zero.
                TotalLabel.Text = "0"; OnlineLabel.Text = "0"; OfflineLabel.Text = "0";
                LastUpdateLabel.Text = "OFFLINE";
                SystemHealthBar.Value = 0; HealthPercentLabel.Text = "0%";
                StatusLine.Text = "CRITICAL: NETWORK DISCONNECTED";
                StatusLine.Foreground = new SolidColorBrush(MColor.FromRgb(239, 68, 68));
                StatusDot.Fill = new SolidColorBrush(MColor.FromRgb(239, 68, 68));
                TickerText.Text = $"ALERT: {DateTime.Now:HH:mm:ss} - API connection failure. Local telemetry cache retention.";
                AddLog("ERR", "API unreachable. Polling retry queued.");
                if (!_noNetShown)
                {
                    _noNetShown = true;
                    MessageBox.Show("Please check your internet connection.",
                                    "Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private async Task FetchLast3HoursHistoryAsync(DeviceCard card)
        {
            try
            {
                // Only today's data is requested, so shortly after midnight fewer than three hours
                // of readings can come back.
                string todayStr = DateTime.Now.ToString("yyyy-MM-dd");
                string json = await _api.GetHistoryDayAsync(card.DeviceId, todayStr);
                if (string.IsNullOrWhiteSpace(json)) return;

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var readings)) return;

                var threeHoursAgo = DateTime.Now.AddHours(-3);
                var list = new List<double>();

                foreach (var r in readings.EnumerateArray())
                {
                    if (r.TryGetProperty("timestamp", out var tsEl) &&
                        DateTime.TryParse(tsEl.GetString(), out DateTime dt) &&
                        dt >= threeHoursAgo)
                    {
                        if (r.TryGetProperty("temperature", out var tEl) && tEl.ValueKind == JsonValueKind.Number)
                        {
                            list.Add(tEl.GetDouble());
                        }
                    }
                }

                // When nothing qualifies, the card keeps only the reading it was created with.
                if (list.Count > 0)
                {
                    Dispatcher.Invoke(() => card.InitializeHistory(list));
                }
            }
            catch { }
        }

        private void Card_Click(object sender, RoutedEventArgs e)
        {
            // Each card button finds its device through DataContext. Replacing the page host
            // content unloads the dashboard, and that stops its timers.
            if (sender is FrameworkElement fe && fe.DataContext is DeviceCard card)
            {
                if (Window.GetWindow(this) is MainWindow mw)
                    mw.PageHost.Content = new ChartWindow(_api, card.DeviceId, card.Name);
            }
        }

        private void Month_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is DeviceCard card)
            {
                if (Window.GetWindow(this) is MainWindow mw)
                    mw.PageHost.Content = new MonthChartWindow(_api, card.DeviceId, card.Name);
            }
        }

        private void Report_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is DeviceCard card)
            {
                if (Window.GetWindow(this) is MainWindow mw)
                    mw.PageHost.Content = new ReportWindow(_api, card.DeviceId, card.Name);
            }
        }

        private void Alerts_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw)
                mw.PageHost.Content = new AlertsWindow(_api);
        }

        /// <summary>
        /// Not awaited, so a manual poll can run alongside a timer tick.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadDevices();

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // The timers are stopped explicitly because closing the window may not raise Unloaded
            // before they tick again.
            _timer.Stop(); _clock.Stop();
            ApiService.ClearCredentials();
            // The login window is shown before the host window closes, so a window stays open
            // throughout.
            new LoginWindow().Show();
            Window.GetWindow(this)?.Close();
        }
    }
}
