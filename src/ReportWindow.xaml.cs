/*
 * Fetches a device's temperature report for a chosen date range, shows one chart card per day, and
 * prints those cards as landscape pages. LoadReport parses the JSON reply into DayReport objects
 * in the shared Days collection, which the on-screen list binds to. It also works out per-day and
 * whole-range minimum, average and maximum values. PrintReport_Click reads only what Days already
 * holds, so a report must be loaded before printing. For print, each day's chart is redrawn with
 * SkiaSharp from its raw samples by RenderChartImage rather than reusing the on-screen series.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using OceanMonitor2.Services;

namespace OceanMonitor2
{
    /// <summary>
    /// One report card: the texts, chart and brush the template binds, and the raw samples and
    /// statistics the print path draws from.
    /// </summary>
    public class DayReport
    {
        public string DateTitle { get; set; } = "";
        public string SampleCountText { get; set; } = "";
        public string SpreadText { get; set; } = "";
        /// <summary>
        /// Live chart series and axes for the on-screen card only; the print path never reads them
        /// and redraws from RawPoints and the numeric fields.
        /// </summary>
        public ISeries[] Series { get; set; } = Array.Empty<ISeries>();
        public Axis[] XAxes { get; set; } = Array.Empty<Axis>();
        public Axis[] YAxes { get; set; } = Array.Empty<Axis>();
        public string MinText { get; set; } = "";
        public string AvgText { get; set; } = "";
        public string MaxText { get; set; } = "";
        public string StatusEvalText { get; set; } = "";
        public Brush StatusEvalBrush { get; set; } = Brushes.Gray;
        /// <summary>
        /// Time and temperature pairs in reply order, which RenderChartImage walks to draw the
        /// printed curve.
        /// </summary>
        public System.Collections.Generic.List<(DateTime time, double value)> RawPoints { get; set; } = new();
        /// <summary>
        /// Numeric day statistics kept alongside the formatted texts so the printed chart can scale
        /// its Y range without parsing strings.
        /// </summary>
        public double MinVal { get; set; }
        public double MaxVal { get; set; }
        public double AvgVal { get; set; }
    }

    public partial class ReportWindow : UserControl
    {
        private readonly ApiService _api;
        private readonly string _deviceId;
        private readonly string _deviceName;

        /// <summary>
        /// Filled by LoadReport and bound as the list's ItemsSource, so each Add shows a card at
        /// once; PrintReport_Click pages through it in the same order.
        /// </summary>
        public ObservableCollection<DayReport> Days { get; set; } = new();
        // Counts the loads started; a load that sees a newer one stops, so only the newest fills Days.
        private int _lastLoad;

        public ReportWindow(ApiService api, string deviceId, string deviceName)
        {
            InitializeComponent();

            _api = api;
            _deviceId = deviceId;
            _deviceName = deviceName;

            TitleLabel.Text = $"REPORT // {deviceName.ToUpper()}";
            DeviceSubtitle.Text = $"NODE ID: {deviceId.ToUpper()} // ENCRYPTED TELEMETRY AUDIT";

            // Default to the last 30 days
            EndPicker.SelectedDate = DateTime.Today;
            // With these defaults the first load asks for 31 days, because LoadReport counts both
            // ends of the range.
            StartPicker.SelectedDate = DateTime.Today.AddDays(-30);
            
            ChartsList.ItemsSource = Days;

            // The returned task is discarded, which is why LoadReport catches every exception
            // itself instead of letting one escape unobserved.
            Loaded += (_, __) => _ = LoadReport();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadReport();

        private async Task LoadReport()
        {
            // Takes this call's ticket before any await; every later check compares it with the
            // field to see whether a newer load has started since.
            int load = ++_lastLoad;
            try
            {
                var start = StartPicker.SelectedDate ?? DateTime.Today.AddDays(-30);
                var end = EndPicker.SelectedDate ?? DateTime.Today;
                // Counts both end dates: today minus 30 through today is 30.0 days apart, giving
                // 31.
                int rangeDays = (int)(end - start).TotalDays + 1;
                RangeDaysText.Text = $"{rangeDays} DAYS";

                string? raw = await _api.GetReportAsync(_deviceId, start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"));
                // A superseded load or an empty reply returns before Days.Clear, so the cards
                // already on screen stay as they were.
                if (load != _lastLoad || string.IsNullOrWhiteSpace(raw)) return;

                // Text that is not valid JSON throws here and lands in the catch, which empties
                // the report.
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                Days.Clear();

                // Without a "days" array the cards are already cleared but the total labels keep
                // their previous values.
                if (!root.TryGetProperty("days", out var daysArray)) return;

                // Reverse the order in which the days were returned
                var daysList = daysArray.EnumerateArray().ToList();
                daysList.Reverse();

                // Start from the extreme doubles so the first sample replaces both; they are shown
                // only when at least one sample was counted.
                double globalMin = double.MaxValue;
                double globalMax = double.MinValue;
                double globalSum = 0;
                int totalPoints = 0;

                foreach (var d in daysList)
                {
                    // A day entry without "date" throws, and the catch then empties the whole
                    // report rather than skipping that day.
                    string dateStr = d.GetProperty("date").GetString() ?? "";
                    
                    // A day lacking either array is skipped silently and gets no card.
                    if (!d.TryGetProperty("timestamps", out var tsArray) || !d.TryGetProperty("temperatures", out var tempArray))
                        continue;

                    var points = new System.Collections.Generic.List<LiveChartsCore.Defaults.DateTimePoint>();
                    var temps = new System.Collections.Generic.List<double>();
                    var rawPoints = new System.Collections.Generic.List<(DateTime time, double value)>();

                    int count = 0;
                    foreach (var ts in tsArray.EnumerateArray())
                    {
                        // Pairs timestamps and temperatures by index and stops at the shorter
                        // array: 5 timestamps with 3 temperatures give 3 samples, and surplus
                        // temperatures are never read.
                        if (count >= tempArray.GetArrayLength()) break;
                        DateTime t = DateTime.Parse(ts.GetString()!);
                        double temp = tempArray[count++].GetDouble();
                        points.Add(new LiveChartsCore.Defaults.DateTimePoint(t, temp));
                        rawPoints.Add((t, temp));
                        temps.Add(temp);

                        // Range totals are updated per sample here, so they cover every sample
                        // that also reaches a day card.
                        if (temp < globalMin) globalMin = temp;
                        if (temp > globalMax) globalMax = temp;
                        globalSum += temp;
                        totalPoints++;
                    }

                    // Both arrays present but empty (or temperatures empty) yields no card, and
                    // nothing was added to the range totals.
                    if (points.Count == 0) continue;

                    double dayMin = temps.Min();
                    double dayMax = temps.Max();
                    double dayAvg = temps.Average();
                    // Spread is the day's max minus min and decides the status label below.
                    double spread = dayMax - dayMin;

                    var series = new ISeries[]
                    {
                        new LineSeries<LiveChartsCore.Defaults.DateTimePoint>
                        {
                            Values = points,
                            GeometrySize = 0,
                            LineSmoothness = 0.5,
                            Stroke = new SolidColorPaint(new SKColor(167, 139, 250), 2),
                            Fill = new LiveChartsCore.SkiaSharpView.Painting.LinearGradientPaint(
                                new SKColor[]
                                {
                                    new SKColor(167, 139, 250, 70),
                                    new SKColor(56, 189, 248, 15),
                                    new SKColor(3, 7, 18, 0)
                                },
                                new SKPoint(0.5f, 0.0f),
                                new SKPoint(0.5f, 1.0f))
                        }
                    };

                    // One tick every four hours, labelled as hours and minutes of the sample
                    // times.
                    var xAxes = new Axis[]
                    {
                        new DateTimeAxis(TimeSpan.FromHours(4), d => d.ToString("HH:mm"))
                        {
                            TextSize = 10,
                            LabelsPaint = new SolidColorPaint(new SKColor(100, 116, 139)),
                            SeparatorsPaint = new SolidColorPaint(new SKColor(22, 34, 56)) { StrokeThickness = 1 }
                        }
                    };

                    var yAxes = new Axis[]
                    {
                        new Axis
                        {
                            Labeler = v => $"{v:F1}°C",
                            TextSize = 10,
                            LabelsPaint = new SolidColorPaint(new SKColor(100, 116, 139)),
                            SeparatorsPaint = new SolidColorPaint(new SKColor(22, 34, 56)) { StrokeThickness = 1 }
                        }
                    };

                    // Evaluation based on spread
                    string evalText = "NOMINAL STABLE";
                    Brush evalBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // Green
                    // Thresholds are strict: a spread of exactly 6.0 gives THERMAL DRIFT and
                    // exactly 3.0 gives NOMINAL STABLE.
                    if (spread > 6.0)
                    {
                        evalText = "HIGH VOLATILITY";
                        evalBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red
                    }
                    else if (spread > 3.0)
                    {
                        evalText = "THERMAL DRIFT";
                        evalBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36)); // Amber
                    }

                    // Adding to the bound collection shows this card right away, before later days
                    // are parsed.
                    Days.Add(new DayReport
                    {
                        DateTitle = DateTime.Parse(dateStr).ToString("dddd, dd MMMM yyyy").ToUpper(),
                        SampleCountText = $"[{points.Count} SAMPLES]",
                        SpreadText = $"Δ {spread:F1}°C",
                        Series = series,
                        XAxes = xAxes,
                        YAxes = yAxes,
                        MinText = $"{dayMin:F1}°C",
                        AvgText = $"{dayAvg:F1}°C",
                        MaxText = $"{dayMax:F1}°C",
                        StatusEvalText = evalText,
                        StatusEvalBrush = evalBrush,
                        RawPoints = rawPoints,
                        MinVal = dayMin,
                        MaxVal = dayMax,
                        AvgVal = dayAvg
                    });

                    // The short delay lets the UI draw each new card as it arrives; after it, a
                    // newer load may have started, so the check stops this one before it adds
                    // stale cards.
                    await Task.Delay(10);
                    if (load != _lastLoad) return;
                }

                // Counts the cards made, which can be fewer than the days in the range when some
                // have no samples.
                TotalDaysLabel.Text = Days.Count.ToString();
                TotalPointsLabel.Text = totalPoints.ToString("N0");
                if (totalPoints > 0)
                {
                    GlobalMinLabel.Text = $"{globalMin:F1}°C";
                    // Range average is over all samples, not an average of daily averages, so
                    // busier days weigh more.
                    GlobalAvgLabel.Text = $"{(globalSum / totalPoints):F1}°C";
                    GlobalMaxLabel.Text = $"{globalMax:F1}°C";
                }
                else
                {
                    GlobalMinLabel.Text = "--";
                    GlobalAvgLabel.Text = "--";
                    GlobalMaxLabel.Text = "--";
                }
            }
            catch
            {
                // A reply that cannot be read leaves an empty report, not part of it beside the
                // previous totals.
                Days.Clear();
                // Resets every total label too, so no figures from an earlier load stay beside an
                // empty list.
                TotalDaysLabel.Text = "0"; TotalPointsLabel.Text = "0";
                GlobalMinLabel.Text = GlobalAvgLabel.Text = GlobalMaxLabel.Text = "--";
            }
        }

        private void PrintReport_Click(object sender, RoutedEventArgs e)
        {
            // Printing uses only the loaded cards, so with none there is nothing to lay out.
            if (Days.Count == 0)
            {
                MessageBox.Show("No telemetry data loaded to print. Please click PULL DATA first.", "Print Telemetry Report", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PrintDialog pd = new PrintDialog();
            // Any exception while presetting orientation is ignored and the dialog still opens
            // with the driver's defaults.
            try
            {
                // Set default printer orientation to Landscape
                if (pd.PrintTicket != null)
                {
                    pd.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
                }
            }
            catch { }

            // ShowDialog returns a nullable bool; anything but true means the user cancelled.
            if (pd.ShowDialog() != true) return;

            // The printable area is reported in device-independent units of 1/96 inch, the same
            // units the page layout below uses.
            double pageWidth = pd.PrintableAreaWidth;
            double pageHeight = pd.PrintableAreaHeight;

            // Ensure Landscape orientation (A4 landscape is approx 1122.5 x 793.7 DIPs)
            if (pageWidth < pageHeight)
            {
                double temp = pageWidth;
                pageWidth = pageHeight;
                pageHeight = temp;
            }

            // Fallback check for broken printer drivers
            if (pageWidth <= 0 || pageHeight <= 0)
            {
                // The fallback is the A4 landscape size from the comment above, used only when a
                // dimension came back zero or negative.
                pageWidth = 1122.5;
                pageHeight = 793.7;
            }

            var doc = new FixedDocument();
            int totalDays = Days.Count;
            int perPage = 4;
            // Four cards per page, rounded up: 9 days give 3 pages, the last holding a single
            // card.
            int totalPages = (int)Math.Ceiling((double)totalDays / perPage);

            double marginX = 14;
            double marginY = 10;
            double pageContentWidth = pageWidth - (marginX * 2);
            double pageContentHeight = pageHeight - (marginY * 2);
            double headerHeight = 22;
            double rowGap = 4;
            // With the A4 fallback: 793.7 minus 20 margin is 773.7, minus the 22 header and 3 gaps
            // of 4 is 739.7, divided by 4 gives about 184.9 per card row.
            double calcRowHeight = (pageContentHeight - headerHeight - (rowGap * (perPage - 1))) / perPage;

            // Render charts with enough resolution to remain crisp when printed
            int chartRenderWidth = (int)Math.Max(pageContentWidth - 16, 900);
            // For the A4 fallback this gives 1078 by 158 pixels; both floors also apply again
            // inside RenderChartImage.
            int chartRenderHeight = (int)Math.Max(calcRowHeight - 26, 90);

            for (int pageIdx = 0; pageIdx < totalPages; pageIdx++)
            {
                var page = new FixedPage
                {
                    Width = pageWidth,
                    Height = pageHeight,
                    Background = new SolidColorBrush(Color.FromRgb(4, 8, 20))
                };

                var rootGrid = new Grid
                {
                    Margin = new Thickness(marginX, marginY, marginX, marginY),
                    Width = pageContentWidth,
                    Height = pageContentHeight
                };
                // A fixed header row and four equal star rows; a last page with fewer days still
                // has four rows, so its cards keep the same height as on full pages.
                rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(headerHeight) });
                for (int r = 0; r < perPage; r++)
                {
                    rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                }

                // Headers
                var headerGrid = new Grid();
                var headerTitle = new TextBlock
                {
                    Text = $"OCEANREMOTE MONITOR // COLD CHAIN TELEMETRY AUDIT // ROOM: {_deviceName.ToUpper()} (NODE: {_deviceId.ToUpper()})",
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var headerPageInfo = new TextBlock
                {
                    Text = $"A4 LANDSCAPE // PAGE {pageIdx + 1} OF {totalPages} // {DateTime.Now:yyyy-MM-dd HH:mm}",
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                headerGrid.Children.Add(headerTitle);
                headerGrid.Children.Add(headerPageInfo);
                // Title and page info share the header's single cell, the title on the left and
                // the page info aligned right.
                Grid.SetRow(headerGrid, 0);
                rootGrid.Children.Add(headerGrid);

                // Day segments in this page
                for (int dIdx = 0; dIdx < perPage; dIdx++)
                {
                    // Maps page and slot to a position in Days, 0 to 3 on the first page, 4 to 7
                    // on the second; the break ends a short last page.
                    int globalDayIdx = (pageIdx * perPage) + dIdx;
                    if (globalDayIdx >= totalDays) break;

                    var day = Days[globalDayIdx];

                    // Day section border card
                    var card = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(6, 12, 27)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(22, 34, 56)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Margin = new Thickness(0, 2, 0, 2),
                        Padding = new Thickness(8, 3, 8, 3)
                    };

                    var cardGrid = new Grid();
                    // A fixed 18-unit strip for date and statistics, with the chart taking all
                    // remaining card height.
                    cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
                    cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                    // Top row of card
                    var cardTopGrid = new Grid();
                    var dateTitleTextBlock = new TextBlock
                    {
                        Text = $"{day.DateTitle}  {day.SampleCountText}",
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    
                    var statsPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                    statsPanel.Children.Add(new TextBlock { Text = "MIN: ", FontSize = 8.5, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });
                    statsPanel.Children.Add(new TextBlock { Text = $"{day.MinText}  ", FontSize = 8.5, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)) });
                    statsPanel.Children.Add(new TextBlock { Text = "AVG: ", FontSize = 8.5, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });
                    statsPanel.Children.Add(new TextBlock { Text = $"{day.AvgText}  ", FontSize = 8.5, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)) });
                    statsPanel.Children.Add(new TextBlock { Text = "MAX: ", FontSize = 8.5, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });
                    statsPanel.Children.Add(new TextBlock { Text = $"{day.MaxText}  ", FontSize = 8.5, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)) });
                    statsPanel.Children.Add(new TextBlock { Text = "SPREAD: ", FontSize = 8.5, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });
                    statsPanel.Children.Add(new TextBlock { Text = $"{day.SpreadText}  ", FontSize = 8.5, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)) });
                    // Reuses the brush chosen during loading, so the printed status colour matches
                    // the on-screen card.
                    statsPanel.Children.Add(new TextBlock { Text = $"[{day.StatusEvalText}]", FontSize = 8.5, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), Foreground = day.StatusEvalBrush });

                    cardTopGrid.Children.Add(dateTitleTextBlock);
                    cardTopGrid.Children.Add(statsPanel);
                    Grid.SetRow(cardTopGrid, 0);
                    cardGrid.Children.Add(cardTopGrid);

                    // Render and add chart image
                    var chartImage = new System.Windows.Controls.Image
                    {
                        Source = RenderChartImage(day, chartRenderWidth, chartRenderHeight),
                        Stretch = Stretch.Fill,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    // Row 1 puts the chart under the text strip.
                    Grid.SetRow(chartImage, 1);
                    cardGrid.Children.Add(chartImage);

                    card.Child = cardGrid;
                    // Offset by one because row 0 of the page grid is the header.
                    Grid.SetRow(card, dIdx + 1);
                    rootGrid.Children.Add(card);
                }

                page.Children.Add(rootGrid);

                var pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
                doc.Pages.Add(pageContent);
            }

            // The job name carries the device name and today's date.
            pd.PrintDocument(doc.DocumentPaginator, $"OceanRemote_Report_{_deviceName}_{DateTime.Now:yyyyMMdd}");
        }

        private BitmapSource RenderChartImage(DayReport day, int targetWidth, int targetHeight)
        {
            // Enforces the same minimum size the print path already applies, so any caller gets at
            // least 900 by 90 pixels.
            int width = Math.Max(targetWidth, 900);
            int height = Math.Max(targetHeight, 90);

            // BGRA with premultiplied alpha is a pixel layout WPF bitmaps can use directly; the
            // surface is disposed when the method returns.
            using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            var canvas = surface.Canvas;
            
            // Dark background matching the on-screen theme
            canvas.Clear(new SKColor(2, 4, 10));

            double currentMin = day.MinVal;
            double currentMax = day.MaxVal;
            
            // A nearly flat day would make a tiny Y range; widening it by 1 degree each way keeps
            // the curve from filling the height with noise.
            if (Math.Abs(currentMax - currentMin) < 0.5)
            {
                currentMin -= 1.0;
                currentMax += 1.0;
            }
            
            // Adds 12 percent headroom on each side: 4.0 to 4.3 becomes 3.0 to 5.3 above, then
            // about 2.72 to 5.58.
            double padding = (currentMax - currentMin) * 0.12;
            double minVal = currentMin - padding;
            double maxVal = currentMax + padding;
            
            // The wider left padding leaves room for the Y labels drawn from x = 8.
            float leftPadding = 50;
            float rightPadding = 20;
            float topPadding = 8;
            float bottomPadding = 18;

            float chartWidth = width - leftPadding - rightPadding;
            // With a 1078 by 158 bitmap the plot area is 1008 by 132 pixels.
            float chartHeight = height - topPadding - bottomPadding;

            using var gridPaint = new SKPaint { Color = new SKColor(16, 26, 42), StrokeWidth = 1, IsAntialias = true, Style = SKPaintStyle.Stroke };
            using var labelPaint = new SKPaint { Color = new SKColor(100, 116, 139), TextSize = 9, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Consolas") };

            // Horizontal axes gridlines and Y-axis labels
            int hLines = 3;
            // Three intervals give four lines, top to bottom, labelled from maxVal down to minVal
            // in equal steps.
            for (int i = 0; i <= hLines; i++)
            {
                float y = topPadding + (chartHeight * i / hLines);
                canvas.DrawLine(leftPadding, y, leftPadding + chartWidth, y, gridPaint);
                
                double val = maxVal - (i * (maxVal - minVal) / hLines);
                canvas.DrawText($"{val:F1}°", 8, y + 3, labelPaint);
            }

            // Vertical axes gridlines and X-axis labels every 4 hours
            string[] xLabels = { "00:00", "04:00", "08:00", "12:00", "16:00", "20:00", "24:00" };
            // Seven labels mark six four-hour intervals across one day, with 24:00 on the right
            // edge of the plot.
            for (int i = 0; i < xLabels.Length; i++)
            {
                float x = leftPadding + (chartWidth * i / (xLabels.Length - 1));
                canvas.DrawLine(x, topPadding, x, topPadding + chartHeight, gridPaint);
                
                // Shifting left by 12 pixels roughly centres a five-character label on its
                // gridline.
                canvas.DrawText(xLabels[i], x - 12, height - 4, labelPaint);
            }

            // A curve needs at least two samples; with fewer the image holds only the grid and
            // labels.
            if (day.RawPoints.Count > 1)
            {
                // Midnight of the first sample's date is the X origin, so X shows time of day for
                // that date.
                var firstTime = day.RawPoints.First().time.Date;
                double secondsInDay = 86400.0;
                
                var path = new SKPath();
                var fillPath = new SKPath();
                bool first = true;
                float lastX = leftPadding + chartWidth;

                foreach (var pt in day.RawPoints)
                {
                    double seconds = (pt.time - firstTime).TotalSeconds;
                    // 06:00 is 21600 of 86400 seconds, a quarter of the width: 50 + 0.25 × 1008 =
                    // 302 for a 1078-pixel bitmap; times past that day clamp to the right edge.
                    float x = leftPadding + (float)(Math.Clamp(seconds / secondsInDay, 0.0, 1.0) * chartWidth);
                    // The value scale is inverted because Skia's Y grows downward: maxVal maps to
                    // the top and minVal to the bottom.
                    float y = topPadding + (float)((maxVal - pt.value) / (maxVal - minVal) * chartHeight);
                    y = Math.Clamp(y, topPadding, topPadding + chartHeight);

                    if (first)
                    {
                        path.MoveTo(x, y);
                        // The fill outline starts on the bottom edge under the first sample,
                        // climbs to it, follows the curve and is closed down to the bottom at the
                        // last X.
                        fillPath.MoveTo(x, topPadding + chartHeight);
                        fillPath.LineTo(x, y);
                        first = false;
                    }
                    else
                    {
                        path.LineTo(x, y);
                        fillPath.LineTo(x, y);
                    }
                    // Remembers the last X so the fill can drop to the bottom edge under the final
                    // sample.
                    lastX = x;
                }

                fillPath.LineTo(lastX, topPadding + chartHeight);
                fillPath.Close();

                // Draw gradient fill
                using (var fillPaint = new SKPaint())
                {
                    // A vertical gradient spanning the plot height fades from translucent violet
                    // at the top to fully transparent at the bottom.
                    fillPaint.Shader = SKShader.CreateLinearGradient(
                        new SKPoint(0, topPadding), 
                        new SKPoint(0, topPadding + chartHeight),
                        new SKColor[] 
                        { 
                            new SKColor(167, 139, 250, 80),
                            new SKColor(56, 189, 248, 15),
                            new SKColor(2, 4, 10, 0)
                        },
                        SKShaderTileMode.Clamp);
                    fillPaint.IsAntialias = true;
                    fillPaint.Style = SKPaintStyle.Fill;
                    // The fill is drawn before the line so the stroke stays on top of the shaded
                    // area.
                    canvas.DrawPath(fillPath, fillPaint);

                    // Draw curve line
                    using (var linePaint = new SKPaint { Color = new SKColor(167, 139, 250), StrokeWidth = 1.75f, IsAntialias = true, Style = SKPaintStyle.Stroke })
                    {
                        canvas.DrawPath(path, linePaint);
                    }
                }
            }

            // The drawing is encoded to PNG and decoded into a WPF bitmap, the hand-off between
            // Skia and WPF.
            using var snapshot = surface.Snapshot();
            using var data = snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var stream = new MemoryStream(data.ToArray());
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after the
            // stream is disposed at the end of the method.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread, and it can be shared
            // by the print visuals.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
