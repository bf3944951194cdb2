/*
 * A WPF control that fetches one device's daily average temperatures for a chosen date range from
 * ApiService, draws them as a line chart and fills min, average, max, spread and stability labels
 * from the same values. The constructor sets titles, the chart frame and a default range, then
 * starts the first load when the control is loaded; the refresh button starts another. Loads share
 * _lastLoad, so a reply is applied only if no newer load began while it was fetched. Empty,
 * point-less or failing replies all end in ResetEmptyState.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using OceanMonitor2.Services;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OceanMonitor2
{
    public partial class MonthChartWindow : UserControl
    {
        private readonly ApiService _api;
        private readonly string _deviceId;
        private readonly string _deviceName;
        // Counts the loads started; a load that sees a newer one stops, so only the newest sets
        // the chart.
        private int _lastLoad;

        /// <summary>
        /// Sets the header texts from the given name and id, so deviceName and deviceId must not be
        /// null or ToUpper throws here.
        /// </summary>
        public MonthChartWindow(ApiService api, string deviceId, string deviceName)
        {
            InitializeComponent();
            _api = api;
            _deviceId = deviceId;
            _deviceName = deviceName;

            TitleLabel.Text = $"MONTH // {_deviceName.ToUpper()}";
            DeviceSubtitle.Text = $"NODE ID: {_deviceId.ToUpper()} // 30-DAY ROLLING PROGRESSION";

            // Apply default chart configurations
            ChartControl.DrawMarginFrame = new DrawMarginFrame
            {
                Fill = new SolidColorPaint(new SKColor(02, 04, 10)),
                Stroke = new SolidColorPaint(new SKColor(12, 29, 56)) { StrokeThickness = 1 }
            };

            // The default range runs from thirty days back up to today, giving 31 days inclusive.
            EndPicker.SelectedDate = DateTime.Today;
            StartPicker.SelectedDate = DateTime.Today.AddDays(-30);

            // Fetching waits for Loaded rather than running in the constructor, so it starts once
            // the control is in the visual tree; each Loaded event starts a new load.
            Loaded += async (_, __) => await LoadChart();
        }

        /// <summary>
        /// Fire-and-forget: overlapping clicks can run loads concurrently, and only the one started
        /// last sets the labels.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadChart();

        private async Task LoadChart()
        {
            // A cleared picker falls back to the same defaults the constructor sets.
            var startDate = StartPicker.SelectedDate ?? DateTime.Today.AddDays(-30);
            var endDate = EndPicker.SelectedDate ?? DateTime.Today;

            // The API receives plain yyyy-MM-dd strings, not DateTime values.
            var start = startDate.ToString("yyyy-MM-dd");
            var end = endDate.ToString("yyyy-MM-dd");

            // Automatically calculate day range duration
            int totalDays = (endDate - startDate).Days + 1;
            // Both ends count, so today minus 30 through today gives 30 + 1 = 31; if end precedes
            // start the value is zero or negative and is shown as is.
            RangeDaysText.Text = $"{totalDays} DAYS";

            int load = ++_lastLoad;
            string json = await _api.GetHistoryRangeAsync(_deviceId, start, end);
            // The handlers continue on the UI thread after the await, so this comparison sees
            // every load started during the fetch and drops this stale reply untouched.
            if (load != _lastLoad) return;
            // A blank reply clears the view instead of parsing.
            if (string.IsNullOrWhiteSpace(json))
            {
                ResetEmptyState();
                return;
            }

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;

                var points = new List<DateTimePoint>();
                var temperatures = new List<double>();

                // A missing "days" property leaves points empty and falls through to the reset
                // below; a non-array value throws and is caught.
                if (root.TryGetProperty("days", out var days))
                {
                    foreach (var d in days.EnumerateArray())
                    {
                        // Entries lacking either a date or an avg are skipped silently, so gaps do
                        // not break the chart.
                        if (d.TryGetProperty("date", out var dateEl) && d.TryGetProperty("avg", out var avgEl))
                        {
                            DateTime pDate = DateTime.Parse(dateEl.GetString()!);
                            double pAvg = avgEl.GetDouble();
                            points.Add(new DateTimePoint(pDate, pAvg));
                            temperatures.Add(pAvg);
                        }
                    }
                }

                // A reply with no usable entries is treated like an empty reply.
                if (points.Count == 0)
                {
                    ResetEmptyState();
                    return;
                }

                // 1. Update Chart Line Series Style Values
                ChartControl.Series = new ISeries[]
                {
                    new LineSeries<DateTimePoint>
                    {
                        Values         = points,
                        GeometrySize   = 5,
                        GeometryStroke = new SolidColorPaint(new SKColor(04, 08, 20), 1),
                        GeometryFill   = new SolidColorPaint(new SKColor(167, 139, 250)),
                        LineSmoothness = 0.5,
                        Stroke         = new SolidColorPaint(new SKColor(167, 139, 250), 2),
                        Fill           = new LinearGradientPaint(
                            new[] { new SKColor(167, 139, 250, 70), new SKColor(56, 189, 248, 15), new SKColor(03, 07, 18, 0) },
                            new SKPoint(0.5f, 0),
                            new SKPoint(0.5f, 1)
                        ),
                        Name = "Daily Average"
                    }
                };

                // 2. Adjust X-Axis date label formatting density based on range span
                int labelInterval = Math.Max(1, totalDays / 8);

                // Labels are spaced by labelInterval days, totalDays / 8 floored and at least 1:
                // 31 days gives 3, a 5-day range gives 0 and so 1.
                ChartControl.XAxes = new[]
                {
                    new DateTimeAxis(TimeSpan.FromDays(labelInterval), d => d.ToString("dd MMM"))
                    {
                        TextSize        = 10,
                        LabelsPaint     = new SolidColorPaint(new SKColor(100, 116, 139)),
                        SeparatorsPaint = new SolidColorPaint(new SKColor(22, 34, 56)) { StrokeThickness = 1 }
                    }
                };

                ChartControl.YAxes = new[]
                {
                    new Axis
                    {
                        // Each tick is shown with one decimal and a unit, so 14 becomes "14.0°C".
                        Labeler         = v => $"{v:F1}°C",
                        TextSize        = 10,
                        LabelsPaint     = new SolidColorPaint(new SKColor(100, 116, 139)),
                        SeparatorsPaint = new SolidColorPaint(new SKColor(22, 34, 56)) { StrokeThickness = 1 }
                    }
                };

                // 3. Compute metrics across entire period
                double min = temperatures.Min();
                double max = temperatures.Max();
                double avg = temperatures.Average();
                // Spread is the full range of daily means and drives both the Δ texts and the
                // stability rating below.
                double spread = max - min;

                // 4. Populate top metrics row strip
                TotalDaysLabel.Text = temperatures.Count.ToString();
                TopMinLabel.Text = $"{min:F1}°C";
                TopAvgLabel.Text = $"{avg:F1}°C";
                TopMaxLabel.Text = $"{max:F1}°C";
                TopSpreadLabel.Text = $"{spread:F1}°C";

                // 5. Populate trajectory window card metrics
                CardRangeTitle.Text = $"DAILY MEAN TRACE // {startDate:dd MMM yyyy} - {endDate:dd MMM yyyy}".ToUpper();
                // This counts the days that returned data, which can be fewer than totalDays shown
                // in RangeDaysText.
                CardDaysCountText.Text = $"[{temperatures.Count} DAYS]";
                CardSpreadText.Text = $"Δ {spread:F1}°C";

                // 6. Populate telemetry matrix parameters
                MinLabel.Text = $"{min:F1}°C";
                AvgLabel.Text = $"{avg:F1}°C";
                MaxLabel.Text = $"{max:F1}°C";

                // Spread above 6.0 is volatile, above 3.0 up to 6.0 is drift, and 3.0 or less is
                // stable; for example min 12.4 and max 16.1 give 3.7, so THERMAL DRIFT in amber.
                if (spread > 6.0)
                {
                    StabilityLabel.Text = "HIGH VOLATILITY";
                    StabilityLabel.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                }
                else if (spread > 3.0)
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
            // An unreadable reply must not leave the previous range's chart and metrics on screen.
            catch { ResetEmptyState(); }
        }

        /// <summary>
        /// Removes the series and puts placeholders in every metric label, so an earlier range's
        /// values are never shown beside a failed or empty load.
        /// </summary>
        private void ResetEmptyState()
        {
            ChartControl.Series = Array.Empty<ISeries>();
            TotalDaysLabel.Text = "0";
            TopMinLabel.Text = "--°";
            TopAvgLabel.Text = "--°";
            TopMaxLabel.Text = "--°";
            TopSpreadLabel.Text = "--°";
            CardDaysCountText.Text = "[0 DAYS]";
            CardSpreadText.Text = "Δ 0.0°C";
            MinLabel.Text = "--";
            AvgLabel.Text = "--";
            MaxLabel.Text = "--";
            StabilityLabel.Text = "NO DATA";
            StabilityLabel.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        }
    }
}
