using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using OceanMonitor2.Services;

namespace OceanMonitor2;

/// <summary>One line of the device list, as the server names the device.</summary>
public class DeviceRow
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
}

public partial class DeviceSettingsPage : UserControl
{
    private readonly ApiService _api;
    public ObservableCollection<DeviceRow> Devices { get; set; } = [];

    public DeviceSettingsPage(ApiService api)
    {
        InitializeComponent();
        _api = api;
        DevicesList.ItemsSource = Devices;
        Loaded += async (_, _) => await LoadDevices();
    }

    /// <summary>
    /// An empty answer or any parse failure leaves the list empty, as the other pages do.
    /// </summary>
    private async Task LoadDevices()
    {
        try
        {
            var res = await _api.GetDevicesAsync();
            if (string.IsNullOrWhiteSpace(res)) return;
            using var doc = JsonDocument.Parse(res);
            foreach (var d in doc.RootElement.GetProperty("devices").EnumerateArray())
            {
                Devices.Add(new DeviceRow
                {
                    DeviceId = d.GetProperty("device_id").GetString() ?? "",
                    Name = d.GetProperty("name").GetString() ?? "",
                    Status = (d.GetProperty("status").GetString() ?? "").ToUpper(),
                });
            }
        }
        catch { }
    }
}
