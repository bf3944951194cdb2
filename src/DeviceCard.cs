using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OceanMonitor2;

/// <summary>
/// One dashboard card. Cards are updated in place on every poll, so the values the poll changes
/// raise PropertyChanged for the bound template.
/// </summary>
public class DeviceCard : INotifyPropertyChanged
{
    private string _temperatureText = "";
    private string _lastTimestamp = "";
    private bool _isOnline;
    private double? _latestReading;
    // Readings of the last three hours, oldest first, with the time each was taken in.
    private readonly List<(DateTime time, double value)> _history = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string IdBadge { get; set; } = "";
    public double TargetMin { get; set; }
    public double TargetMax { get; set; }

    public string TemperatureText
    {
        get => _temperatureText;
        set { _temperatureText = value; OnChanged(); }
    }

    public string LastTimestamp
    {
        get => _lastTimestamp;
        set { _lastTimestamp = value; OnChanged(); }
    }

    public bool IsOnline
    {
        get => _isOnline;
        set { _isOnline = value; OnChanged(); OnChanged(nameof(StateBadgeText)); }
    }

    public IReadOnlyList<double> History => _history.ConvertAll(h => h.value);

    /// <summary>
    /// Offline wins over the reading, since an offline device's last value is stale. Both ends of
    /// the target range count as in range.
    /// </summary>
    public string StateBadgeText =>
        !IsOnline ? "OFFLINE"
        : _latestReading is not double t ? "NO READING"
        : t < TargetMin ? "BELOW RANGE"
        : t > TargetMax ? "ABOVE RANGE"
        : "IN RANGE";

    /// <summary>A null reading changes the state but adds nothing to the history.</summary>
    public void RecordReading(double? value)
    {
        _latestReading = value;
        if (value.HasValue) _history.Add((DateTime.Now, value.Value));
        _history.RemoveAll(h => h.time < DateTime.Now.AddHours(-3));
        OnChanged(nameof(StateBadgeText));
    }

    /// <summary>
    /// The seed is the server's last three hours, which already hold the readings recorded since
    /// the card was made, so it replaces them. Its times are not passed in, so the seeded values
    /// age out of the window counted from now.
    /// </summary>
    public void InitializeHistory(List<double> readings)
    {
        _history.Clear();
        foreach (var r in readings) _history.Add((DateTime.Now, r));
    }

    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
