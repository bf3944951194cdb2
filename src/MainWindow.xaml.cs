/*
 * Hosts the signed-in session. It keeps the ApiService from login and shows one page at a time in
 * PageHost. Each navigation click builds a new page, so a page keeps no state between visits.
 */
using System.Windows;
using OceanMonitor2.Services;

namespace OceanMonitor2
{
    public partial class MainWindow : Window
    {
        private readonly ApiService _api;

        public MainWindow(ApiService api)
        {
            InitializeComponent();
            _api = api;
            UserLabel.Text = "👤 " + (_api.Username ?? "user");
            ApplyTranslations();
            // Opens on the dashboard by calling its handler directly; the handler does not use the
            // arguments.
            NavDashboard_Click(null, null!);
        }

        private void ApplyTranslations()
        {
            NavDashboard.Content = AppSettings.T("nav.dashboard");
            NavAlerts.Content = AppSettings.T("nav.alerts");
            NavSettings.Content = AppSettings.T("nav.settings");
            NavAbout.Content = AppSettings.T("nav.about");
        }

        private void NavDashboard_Click(object sender, RoutedEventArgs e)
            => PageHost.Content = new DashboardWindow(_api);

        private void NavAlerts_Click(object sender, RoutedEventArgs e)
            => PageHost.Content = new AlertsWindow(_api);

        private void NavFirmware_Click(object sender, RoutedEventArgs e)
        {
            // The firmware tool opens as a modal dialog owned by this window rather than as a
            // hosted page.
            var win = new FirmwareWindow { Owner = this };
            win.ShowDialog();
        }

        private void NavDevices_Click(object sender, RoutedEventArgs e)
            => PageHost.Content = new DeviceSettingsPage(_api);

        private void NavSettings_Click(object sender, RoutedEventArgs e)
            => PageHost.Content = new SettingsPage();

        private void NavAbout_Click(object sender, RoutedEventArgs e)
            => PageHost.Content = new AboutPage();

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // Credentials are cleared before the login window opens, so its auto-login finds none
            // and shows the form.
            ApiService.ClearCredentials();
            new LoginWindow().Show();
            Close();
        }
    }
}
