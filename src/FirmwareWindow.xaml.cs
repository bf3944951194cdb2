/*
 * Builds the sensor table of the firmware dialog. Each Add click appends a row with an ID box, a
 * sensor type combo, a pin combo and a delete button, and records that row in _sensors. A type or
 * pin change, an add or a delete calls UpdatePins, which rebuilds each row's pin list from the
 * board's pin table in GetAvailablePins, minus the pins other rows hold. Changing the board after
 * load discards all rows, since their pins came from the old board's lists. The copy button puts
 * the text of TxtCode on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OceanMonitor2
{
    public partial class FirmwareWindow : Window
    {
        /// <summary>
        /// Holds the controls of one row; the sensor's ID, type and pin are read straight from
        /// these controls, so there is no separate model to keep in sync.
        /// </summary>
        private class SensorRow
        {
            public TextBox? IdBox { get; set; }
            public ComboBox? TypeCombo { get; set; }
            public ComboBox? PinCombo { get; set; }
            public Grid? Container { get; set; }
        }

        private List<SensorRow> _sensors = new List<SensorRow>();
        /// <summary>
        /// Set while UpdatePins runs, so the SelectionChanged events raised by its own edits do not
        /// re-enter it.
        /// </summary>
        private bool _isUpdating;

        public FirmwareWindow()
        {
            InitializeComponent();
            CmbBoard.SelectionChanged += CmbBoard_SelectionChanged;
        }

        private void BtnAddSensor_Click(object sender, RoutedEventArgs e)
        {
            string boardType = (CmbBoard.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ESP32";
            string[] dhtPins = GetAvailablePins(boardType, "DHT22");
            string[] ntcPins = GetAvailablePins(boardType, "NTC (Steinhart)");
            int maxPins = dhtPins.Length + ntcPins.Length;
            
            // The cap is the two pin lists added together, e.g. ESP32 gives 15 + 6 = 21 rows and
            // ESP8266 D1 Mini gives 5 + 1 = 6; an unknown board gives 0 and blocks every add.
            if (_sensors.Count >= maxPins)
            {
                MessageBox.Show("Maximum sensors reached for " + boardType + ". No more available pins.");
                return;
            }

            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) }); // ID
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) }); // Type
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) }); // Pin
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });  // Delete

            // The default ID follows the row count, so the third row starts as device3.
            var idBox = new TextBox { Text = "device" + (_sensors.Count + 1), Margin = new Thickness(0, 0, 10, 0), Background = System.Windows.Media.Brushes.White };
            var typeCombo = new ComboBox { Margin = new Thickness(0, 0, 10, 0) };
            typeCombo.Items.Add("DHT22");
            typeCombo.Items.Add("DS18B20");
            typeCombo.Items.Add("NTC (Steinhart)");
            typeCombo.SelectedIndex = 0;

            var pinCombo = new ComboBox { Margin = new Thickness(0, 0, 10, 0) };
            
            var delBtn = new Button { Content = "X", Background = System.Windows.Media.Brushes.Red, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold };
            
            var row = new SensorRow { IdBox = idBox, TypeCombo = typeCombo, PinCombo = pinCombo, Container = grid };
            typeCombo.SelectionChanged += (s, args) => UpdatePins();
            pinCombo.SelectionChanged += (s, args) => UpdatePins();
            // Removing the row and then reflowing the pins makes the freed pin selectable in the
            // remaining rows.
            delBtn.Click += (s, args) => 
            {
                SensorsList.Children.Remove(grid);
                _sensors.Remove(row);
                UpdatePins();
            };

            Grid.SetColumn(idBox, 0);
            Grid.SetColumn(typeCombo, 1);
            Grid.SetColumn(pinCombo, 2);
            Grid.SetColumn(delBtn, 3);

            grid.Children.Add(idBox);
            grid.Children.Add(typeCombo);
            grid.Children.Add(pinCombo);
            grid.Children.Add(delBtn);

            SensorsList.Children.Add(grid);
            _sensors.Add(row);
            
            UpdatePins();
        }

        private void UpdatePins()
        {
            // Clearing and refilling a pin combo changes its selection, which fires
            // SelectionChanged and would call back into this method; the flag turns those nested
            // calls into no-ops.
            if (_isUpdating) return;
            _isUpdating = true;
            
            try
            {
                string boardType = (CmbBoard.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ESP32";
                // Collects the chosen pins before any combo is cleared; rows with no selection are
                // dropped.
                List<string> usedPins = _sensors.Select(s => s.PinCombo?.SelectedItem?.ToString()).Where(p => p != null).ToList()!;

                foreach (var s in _sensors)
                {
                    string? currentPin = s.PinCombo?.SelectedItem?.ToString();
                    string sensorType = s.TypeCombo?.SelectedItem?.ToString() ?? "DHT22";
                    
                    s.PinCombo?.Items.Clear();
                    // A row keeps its own pin and may take any pin that no other row holds; e.g.
                    // on ESP32 with two DHT22 rows on 4 and 5, the first row is offered every
                    // DHT22 pin except 5.
                    var available = GetAvailablePins(boardType, sensorType).Where(p => p == currentPin || !usedPins.Contains(p)).ToList();
                    
                    foreach (var p in available)
                    {
                        s.PinCombo?.Items.Add(p);
                    }
                    
                    // If the old pin is no longer offered, as after switching a row on ESP32 from
                    // DHT22 on pin 4 to NTC, the first free pin is chosen; a row with no free pin
                    // is left without a selection.
                    if (s.PinCombo?.Items.Count > 0)
                        s.PinCombo.SelectedItem = currentPin != null && available.Contains(currentPin) ? currentPin : s.PinCombo.Items[0];
                }
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private string[] GetAvailablePins(string board, string sensor)
        {
            if (sensor == "NTC (Steinhart)")
            {
                if (board == "ESP32") return new[] { "32", "33", "34", "35", "36", "39" };
                // Both ESP8266 boards share the single analog input A0 for NTC.
                if (board.StartsWith("ESP8266")) return new[] { "A0" };
                if (board == "Pico W") return new[] { "26", "27", "28" };
            }
            else
            {
                // DHT22 and DS18B20 both fall through to this branch and share the digital pin
                // lists.
                if (board == "ESP32") return new[] { "4", "5", "13", "14", "15", "16", "17", "18", "19", "21", "22", "23", "25", "26", "27" };
                if (board == "ESP8266 D1 Mini") return new[] { "D1", "D2", "D5", "D6", "D7" };
                if (board == "ESP8266 D1 Large") return new[] { "D1", "D2", "D3", "D4", "D5", "D6", "D7" };
                if (board == "Pico W") return new[] { "4", "5", "6", "7", "8", "9", "10", "11", "12", "13", "14", "15" };
            }
            // Unrecognised boards yield no pins.
            return Array.Empty<string>();
        }

        private void CmbBoard_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Board changes raised before the window has loaded leave the table as it is.
            if (!IsLoaded) return;
            SensorsList.Children.Clear();
            _sensors.Clear();
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(TxtCode.Text))
            {
                Clipboard.SetText(TxtCode.Text);
                MessageBox.Show("Code copied to clipboard!");
            }
        }
    }
}
