/*
 * Shows one device's temperature history for a chosen day as a line chart with min, average, max
 * and spread summaries. The Loaded handler, a date change and Refresh all call LoadChart, which
 * asks ApiService for that day's JSON, parses the timestamp and temperature arrays, pairs them
 * into points, sets the series and axes, then fills the labels and a stability tag from the
 * spread. The shared _lastLoad counter lets a load that finds a newer one started stop after its
 * await. An empty reply, no temperatures, or any exception goes to ResetEmptyState.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using OceanMonitor2.Services;

namespace OceanMonitor2
{
    public partial class ChartWindow : UserControl
    {
        private readonly ApiService _api;
        private readonly string _deviceId;
        private readonly string _deviceName;
        // Counts the loads started; a load that sees a newer one stops, so only the newest sets
        // the chart.
        private int _lastLoad;

        public ChartWindow(ApiService api, string deviceId, string deviceName)
        {
            InitializeComponent();
            
            _api = api;
            _deviceId = deviceId;
            _deviceName = deviceName;
            
            TitleLabel.Text = $"TODAY // {_deviceName}".ToUpper();
            DeviceSubtitle.Text = $"NODE ID: {_deviceId.ToUpper()} // ENCRYPTED TELEMETRY STREAM";
            
            // The constructor starts on today; LoadChart also falls back to today if the picker is
            // ever cleared.
            DatePickerBox.SelectedDate = DateTime.Today;
            
            // Dark chart frame
            ChartControl.DrawMarginFrame = new DrawMarginFrame
            {
                Fill = new SolidColorPaint(new SKColor(2, 4, 10)),
                Stroke = new SolidColorPaint(new SKColor(12, 29, 56)) { StrokeThickness = 1 }
            };

            // The first load waits for Loaded, so the chart and labels exist and the picker's date
            // is in place before data is requested.
            this.Loaded += async (_, __) => await LoadChart();
        }

        private async void DatePicker_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A date change that fires before the control is loaded starts no load; the Loaded
            // handler does the first one instead.
            if (this.IsLoaded)
            {
                await LoadChart();
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded, so several refreshes can overlap. Only the load started
            // last sets the chart and labels.
            _ = LoadChart();
        }

        /// <summary>
        /// Reads the picker's date, fetches and parses that day's history, and either draws it and
        /// fills the summaries or falls back to ResetEmptyState.
        /// </summary>
        private async Task LoadChart()
        {
            var selectedDate = DatePickerBox.SelectedDate ?? DateTime.Today;
            // The API receives the date as a year-month-day string with no time part.
            var dateStr = selectedDate.ToString("yyyy-MM-dd");
            // The number is taken before the await. If load 1 is still waiting when load 2 starts,
            // _lastLoad becomes 2, so load 1 returns when its reply arrives.
            int load = ++_lastLoad;

            // The title is set before the await, so the newest load's date always ends up shown,
            // even if older replies come back later.
            CardDateTitle.Text = selectedDate.ToString("dddd, dd MMMM yyyy").ToUpper();

            try
            {
                var json = await _api.GetHistoryDayAsync(_deviceId, dateStr);
                // This is the only staleness check; everything after it runs without awaiting, so
                // no other load can interleave before the chart is set.
                if (load != _lastLoad) return;
                if (string.IsNullOrWhiteSpace(json))
                {
                    ResetEmptyState();
                    return;
                }

                // Malformed JSON throws here and is caught below; the document is disposed when
                // the try block ends.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                var timestamps = new List<DateTime>();
                var temperatures = new List<double>();

                if (root.TryGetProperty("timestamps", out var tsArr))
                {
                    foreach (var el in tsArr.EnumerateArray())
                    {
                        // Each timestamp is parsed as a date string and converted to local time,
                        // so the "HH:mm" axis labels show local hours. A non-string element or an
                        // unparsable date throws and ends the load in the empty state.
                        timestamps.Add(DateTime.Parse(el.GetString()!).ToLocalTime());
                    }
                }

                if (root.TryGetProperty("temperatures", out var tempArr))
                {
                    foreach (var el in tempArr.EnumerateArray())
                    {
                        // A non-number element throws in GetDouble and ends the load in the empty
                        // state.
                        temperatures.Add(el.GetDouble());
                    }
                }

                // Only missing temperatures count as no data; temperatures with no timestamps
                // still fill the statistics but plot an empty line.
                if (temperatures.Count == 0)
                {
                    ResetEmptyState();
                    return;
                }

                // Synchronize X points
                var points = new List<DateTimePoint>();
                // Points pair arrays by index up to the shorter one: 3 timestamps and 5
                // temperatures give 3 points, while the statistics below still use all 5
                // temperatures.
                for (int i = 0; i < timestamps.Count && i < temperatures.Count; i++)
                {
                    points.Add(new DateTimePoint(timestamps[i], temperatures[i]));
                }

                // Plot line series
                ChartControl.Series = new ISeries[]
                {
                    new LineSeries<DateTimePoint>
                    {
                        // GeometrySize 0 draws the line without point markers.
                        Values = points,
                        GeometrySize = 0,
                        LineSmoothness = 0.5,
                        Stroke = new SolidColorPaint(new SKColor(167, 139, 250), 2),
                        Fill = new LinearGradientPaint(new SKColor[] {
                            new SKColor(167, 139, 250, 70),
                            new SKColor(56, 189, 248, 15),
                            new SKColor(3, 7, 18, 0)
                        }, new SKPoint(0.5f, 0), new SKPoint(0.5f, 1)),
                        Name = "Temperature"
                    }
                };

                // Axes definitions
                ChartControl.XAxes = new Axis[]
                {
                    new DateTimeAxis(TimeSpan.FromHours(4), d => d.ToString("HH:mm"))
                    {
                        // The x axis steps four hours between labels, shown in 24-hour form.
                        TextSize = 10,
                        LabelsPaint = new SolidColorPaint(new SKColor(100, 116, 139)),
                        SeparatorsPaint = new SolidColorPaint(new SKColor(22, 34, 56)) { StrokeThickness = 1 }
                    }
                };

                ChartControl.YAxes = new Axis[]
                {
                    new Axis
                    {
                        // Values get one decimal and a unit, so 21.456 shows as "21.5°C".
                        Labeler = v => $"{v:F1}°C",
                        TextSize = 10,
                        LabelsPaint = new SolidColorPaint(new SKColor(100, 116, 139)),
                        SeparatorsPaint = new SolidColorPaint(new SKColor(22, 34, 56)) { StrokeThickness = 1 }
                    }
                };

                // Calculate stats
                double minVal = double.MaxValue;
                // The extremes start at the opposite limits so the first sample replaces both; the
                // check above guarantees at least one sample, so the average never divides by
                // zero.
                double maxVal = double.MinValue;
                double sumVal = 0;

                foreach (var tempVal in temperatures)
                {
                    if (tempVal < minVal) minVal = tempVal;
                    if (tempVal > maxVal) maxVal = tempVal;
                    sumVal += tempVal;
                }

                // For 18, 20 and 25 the min is 18, the max 25, the average 21 and the spread 7.
                double avgVal = sumVal / temperatures.Count;
                double spread = maxVal - minVal;

                // Update summary boards
                TotalPointsLabel.Text = temperatures.Count.ToString("N0");
                TopMinLabel.Text = $"{minVal:F1}°C";
                TopAvgLabel.Text = $"{avgVal:F1}°C";
                TopMaxLabel.Text = $"{maxVal:F1}°C";
                TopSpreadLabel.Text = $"{spread:F1}°C";

                CardSampleCountText.Text = $"[{temperatures.Count} SAMPLES]";
                CardSpreadText.Text = $"Δ {spread:F1}°C";
                MinLabel.Text = $"{minVal:F1}°C";
                AvgLabel.Text = $"{avgVal:F1}°C";
                MaxLabel.Text = $"{maxVal:F1}°C";

                // Stability evaluation tag
                if (spread > 6)
                {
                    // A spread above 6 is high volatility, above 3 up to 6 is drift, and 3 or less
                    // is stable; 7 gives red, exactly 6 gives amber, and exactly 3 gives green.
                    StabilityLabel.Text = "HIGH VOLATILITY";
                    StabilityLabel.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                }
                else if (spread > 3)
                {
                    StabilityLabel.Text = "THERMAL DRIFT";
                    StabilityLabel.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                }
                else
                {
                    StabilityLabel.Text = "NOMINAL STABLE";
                    StabilityLabel.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
            }
            catch
            {
                // An unreadable reply must not leave the previous day's chart under this date.
                ResetEmptyState();
            }
        }

        /// <summary>
        /// Clears the series and puts every summary label back to its placeholder. Both "no data"
        /// paths in LoadChart and its failure path use it.
        /// </summary>
        private void ResetEmptyState()
        {
            // Replacing the series with an empty array removes the previous day's line from the
            // chart.
            ChartControl.Series = Array.Empty<ISeries>();
            TotalPointsLabel.Text = "0";
            TopMinLabel.Text = "--°";
            TopAvgLabel.Text = "--°";
            TopMaxLabel.Text = "--°";
            TopSpreadLabel.Text = "--°";
            CardSampleCountText.Text = "[0 SAMPLES]";
            CardSpreadText.Text = "Δ 0.0°C";
            MinLabel.Text = "--";
            AvgLabel.Text = "--";
            MaxLabel.Text = "--";
            StabilityLabel.Text = "NO DATA";
            // The gray matches the axis label color, marking the tag as inactive rather than as a
            // stability level.
            StabilityLabel.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        }
    }
}
