/*
 * Shows the server's notifications as a filterable list and lets the user mark them read. When the
 * control loads, it first fills the device filter and then loads the alerts, so the first load
 * sees the default "All devices" choice. LoadAlerts reads the device and date filters, asks
 * ApiService for notifications, and rebuilds the Alerts collection that AlertsList is bound to.
 * Marking one alert updates its row in place, while marking all of them reloads the whole list.
 * Network and JSON errors are caught inside each method rather than passed to the UI event
 * handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OceanMonitor2.Services;

namespace OceanMonitor2;

/// <summary>
/// Holds one alert card's bound data, which LoadAlerts builds from one notification object; Id is
/// the value MarkRead_Click sends back to the server.
/// </summary>
public class AlertRow : INotifyPropertyChanged
{
    private Brush _borderColor = Brushes.Gray;
    private Visibility _readButtonVisibility;
    // MarkRead_Click changes a shown row in place, so these two tell the template.
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Id { get; set; }
    public string Message { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// Holds preformatted text, which stays empty unless the notification has both a numeric
    /// temperature and a numeric threshold.
    /// </summary>
    public string TempThreshold { get; set; } = "";
    public string TimeText { get; set; } = "";
    public Brush BorderColor
    {
        get => _borderColor;
        set { _borderColor = value; PropertyChanged?.Invoke(this, new(nameof(BorderColor))); }
    }
    public Visibility ReadButtonVisibility
    {
        get => _readButtonVisibility;
        set { _readButtonVisibility = value; PropertyChanged?.Invoke(this, new(nameof(ReadButtonVisibility))); }
    }
}

public partial class AlertsWindow : UserControl
{
    private readonly ApiService _api;
    /// <summary>
    /// Bound once to AlertsList in the constructor; LoadAlerts clears and refills this same
    /// instance, so the binding keeps working.
    /// </summary>
    public ObservableCollection<AlertRow> Alerts { get; set; } = [];
    // Counts the loads started; a load that sees a newer one stops, so only the newest fills Alerts.
    private int _lastLoad;

    public AlertsWindow(ApiService api)
    {
        InitializeComponent();
        _api = api;
        AlertsList.ItemsSource = Alerts;
        // Index 0 is the unfiltered choice; LoadAlerts recognises it by this exact text and by its
        // lack of a '|' separator.
        DeviceFilter.Items.Add("All devices");
        ApplyTranslations();

        // Devices load before alerts so that LoadAlerts reads the filter after SelectedIndex has
        // been set. If the device list fails, SelectedItem stays null and the alerts load
        // unfiltered.
        Loaded += async (_, _) =>
        {
            await LoadDeviceList();
            await LoadAlerts();
        };
    }

    /// <summary>
    /// Labels come from AppSettings.T only at construction, so a language change shows up when the
    /// control is next created.
    /// </summary>
    private void ApplyTranslations()
    {
        TitleText.Text = AppSettings.T("alerts.title");
        LblDevice.Text = AppSettings.T("alerts.device");
        LblDate.Text = AppSettings.T("alerts.date");
        BtnApply.Content = AppSettings.T("alerts.apply");
        BtnRefresh.Content = AppSettings.T("dash.refresh");
        BtnMarkAll.Content = AppSettings.T("alerts.markall");
    }

    /// <summary>
    /// Appends each device as "id|name", for example "A12|Buoy North", and the id half is what
    /// LoadAlerts later sends as the filter. Entries with no id are skipped. A parse error keeps
    /// whatever was added so far and skips setting SelectedIndex.
    /// </summary>
    private async Task LoadDeviceList()
    {
        try
        {
            var res = await _api.GetDevicesAsync();
            if (string.IsNullOrWhiteSpace(res)) return;
            using var doc = JsonDocument.Parse(res);
            foreach (var d in doc.RootElement.GetProperty("devices").EnumerateArray())
            {
                var devId = d.GetProperty("device_id").GetString();
                var name = d.GetProperty("name").GetString();
                if (!string.IsNullOrEmpty(devId)) DeviceFilter.Items.Add($"{devId}|{name}");
            }
            DeviceFilter.SelectedIndex = 0;
        }
        catch { }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadAlerts();

    private async Task LoadAlerts()
    {
        try
        {
            string? selectedDevId = null;
            string? dateStr = null;

            var selected = DeviceFilter.SelectedItem?.ToString();
            // Takes the text before the first '|', so "A12|Buoy North" filters by "A12".
            if (!string.IsNullOrEmpty(selected) && selected != "All devices" && selected.Contains("|"))
                selectedDevId = selected.Split('|')[0];

            // Sends the picked calendar day as a four-digit year, then month, then day, joined by
            // dashes.
            if (DateFilter.SelectedDate.HasValue)
                dateStr = DateFilter.SelectedDate.Value.ToString("yyyy-MM-dd");

            // The number is taken before the await and compared after it. If Apply or Refresh
            // started another load in the meantime, this older response is dropped without
            // touching the list.
            int load = ++_lastLoad;
            var res = await _api.GetNotificationsAsync(selectedDevId, dateStr);
            if (load != _lastLoad) return;

            // An empty response returns before Clear, so the list from the previous load stays on
            // screen.
            if (string.IsNullOrWhiteSpace(res)) return;
            using var doc = JsonDocument.Parse(res);
            // Clear runs only after the JSON has parsed; a response without a notifications array
            // then leaves the list empty.
            Alerts.Clear();
            if (!doc.RootElement.TryGetProperty("notifications", out var arr)) return;

            int unread = 0;
            foreach (var n in arr.EnumerateArray())
            {
                // Counted before the fields are read, but the label is set only after the loop
                // finishes, so it shows the number of rows actually added.
                unread++;
                var isRead = n.GetProperty("is_read").GetBoolean();
                var devName = n.GetProperty("device_name").GetString() ?? "SYS";
                var msg = n.GetProperty("message").GetString() ?? "";
                // Temperature and threshold are optional; a missing key or a non-numeric value
                // such as null gives null instead of throwing.
                var temp = n.TryGetProperty("temperature", out var tv) && tv.ValueKind == JsonValueKind.Number ? (double?)tv.GetDouble() : null;
                var thr = n.TryGetProperty("threshold", out var thv) && thv.ValueKind == JsonValueKind.Number ? (double?)thv.GetDouble() : null;
                // Any missing required field or unparsable date throws here and ends the loop;
                // the catch below then empties the list and its count.
                var date = DateTime.Parse(n.GetProperty("created_at").GetString()!);

                // For example, temperature 23.46 and threshold 25 give "Current: 23.5°C / Limit:
                // 25.0°C". ToLocalTime treats a created_at without an offset as UTC, while one
                // with an offset is already local after Parse.
                Alerts.Add(new AlertRow
                {
                    Id = n.GetProperty("id").GetInt32(),
                    Message = msg,
                    DeviceName = devName,
                    TempThreshold = (temp.HasValue && thr.HasValue) ? $"Current: {temp.Value:F1}°C / Limit: {thr.Value:F1}°C" : "",
                    TimeText = date.ToLocalTime().ToString("dd MMM HH:mm"),
                    BorderColor = isRead ? new SolidColorBrush(Color.FromRgb(51, 65, 85)) : new SolidColorBrush(Color.FromRgb(167, 139, 250)),
                    ReadButtonVisibility = isRead ? Visibility.Collapsed : Visibility.Visible
                });
            }
            CountLabel.Text = $"{unread} alert(s)";
        }
        catch { Alerts.Clear(); CountLabel.Text = "0 alert(s)"; }
    }

    /// <summary>
    /// Finds the row through the clicked element's DataContext, which the item template sets to the
    /// AlertRow. The row switches to the read look only after the server call completes, and
    /// PropertyChanged updates the card without reloading the list.
    /// </summary>
    private async void MarkRead_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is AlertRow row)
        {
            try {
                await _api.MarkNotificationReadAsync(row.Id);
                row.ReadButtonVisibility = Visibility.Collapsed;
                row.BorderColor = new SolidColorBrush(Color.FromRgb(51, 65, 85));
            }
            catch { ShowMarkFailed(); }
        }
    }

    /// <summary>
    /// Reloads after marking so the cards reflect the server's read flags. LoadAlerts catches its
    /// own errors, so this catch reports only a failed mark request.
    /// </summary>
    private async void MarkAll_Click(object sender, RoutedEventArgs e) { try { await _api.MarkAllNotificationsReadAsync(); await LoadAlerts(); } catch { ShowMarkFailed(); } }

    // A failed mark leaves the alerts unread on the server, so the user is told rather than left
    // to think they were marked.
    private static void ShowMarkFailed() =>
        MessageBox.Show("Please check your internet connection.", "Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
}
