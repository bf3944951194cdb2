/*
 * Runs operator sign-in. On load it tries credentials saved by an earlier session and opens the
 * dashboard if the server accepts them; otherwise the form stays usable. A manual sign-in checks
 * the server URL, stores it if it changed, and logs in. On success it saves the URL and
 * credentials, hands the same ApiService to MainWindow and closes.
 */
using System.Windows;
using System.Windows.Input;
using OceanMonitor2.Services;

namespace OceanMonitor2
{
    public partial class LoginWindow : Window
    {
        private ApiService _api = new ApiService();

        public LoginWindow()
        {
            InitializeComponent();
            ServerUrlBox.Text = AppSettings.ServerUrl;
            ApplyTranslations();

            // Allow pressing Enter to trigger login button click
            PasswordBox.KeyDown += (s, e) => { if (e.Key == Key.Enter) LoginButton_Click(s, new RoutedEventArgs()); };
            // Enter in the URL box signs in just as Enter in the password box does.
            ServerUrlBox.KeyDown += (s, e) => { if (e.Key == Key.Enter) LoginButton_Click(s, new RoutedEventArgs()); };

            Loaded += LoginWindow_Loaded;
        }

        private void ApplyTranslations()
        {
            // Each text falls back to its English default when T gives null for its key.
            WelcomeText.Text = AppSettings.T("login.welcome") ?? "OPERATOR AUTHENTICATION";
            SubtitleText.Text = AppSettings.T("login.subtitle") ?? "COLD CHAIN MONITORING SUBSYSTEM";
            UserLabelText.Text = AppSettings.T("login.username") ?? "OPERATOR IDENTIFIER";
            PassLabelText.Text = AppSettings.T("login.password") ?? "ACCESS CIPHER KEY";
            ServerLabelText.Text = AppSettings.T("login.server") ?? "SERVER TELEMETRY ENDPOINT";
            LoginButton.Content = AppSettings.T("login.signin") ?? "ESTABLISH LINK";
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Auto-login if saved credentials exist
            var (savedUser, savedPass) = ApiService.LoadSavedCredentials();
            // Auto-login needs both a saved user and a saved password; otherwise the empty form is
            // shown.
            if (string.IsNullOrEmpty(savedUser) || string.IsNullOrEmpty(savedPass)) return;

            UsernameBox.Text = savedUser;
            PasswordBox.Password = savedPass;
            // The button is disabled during the check so that Enter cannot start a second login
            // alongside it.
            LoginButton.IsEnabled = false;
            LoginButton.Content = "VERIFYING ENCRYPTED SESSION...";

            // Only the success flag is used here; a rejected or failed attempt just restores the
            // form, with no error message.
            bool ok = (await _api.LoginAsync(savedUser, savedPass)).success;
            if (ok)
            {
                // Stored credentials are still valid — open dashboard
                new MainWindow(_api).Show();
                Close();
            }
            else
            {
                // Server rejected the stored credentials — show login form normally
                LoginButton.IsEnabled = true;
                LoginButton.Content = AppSettings.T("login.signin") ?? "ESTABLISH LINK";
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Enter reaches here even while the button is disabled for a running sign-in or
            // auto-login, so it must not start a second one.
            if (!LoginButton.IsEnabled) return;
            ErrorText.Text = "";
            LoginButton.IsEnabled = false;
            LoginButton.Content = "CONNECTING...";

            string serverUrl = ServerUrlBox.Text.Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(serverUrl) || !System.Uri.TryCreate(serverUrl, System.UriKind.Absolute, out var uriResult) || 
                (uriResult.Scheme != System.Uri.UriSchemeHttp && uriResult.Scheme != System.Uri.UriSchemeHttps))
            {
                LoginButton.IsEnabled = true;
                LoginButton.Content = AppSettings.T("login.signin") ?? "ESTABLISH LINK";
                ErrorText.Text = "Invalid server URL. Must start with http:// or https://";
                return;
            }

            if (serverUrl != AppSettings.ServerUrl)
            {
                AppSettings.ServerUrl = serverUrl;
                AppSettings.Save();
                // The service is replaced only after the new URL has been saved to AppSettings, so
                // the replacement is built with the changed setting already in place.
                _api = new ApiService();
            }

            string user = UsernameBox.Text.Trim();
            string pass = PasswordBox.Password;

            var (success, err) = await _api.LoginAsync(user, pass);

            // The button is restored on both outcomes, before the result is checked.
            LoginButton.IsEnabled = true;
            LoginButton.Content = AppSettings.T("login.signin") ?? "ESTABLISH LINK";

            if (!success)
            {
                ErrorText.Text = err ?? "Cannot connect. Please check your internet connection.";
                return;
            }

            AppSettings.ServerUrl = serverUrl;
            AppSettings.Save();
            // Credentials are stored only after the server accepts them, and these are what
            // LoadSavedCredentials reads at the next start.
            ApiService.SaveCredentials(user, pass);

            MainWindow main = new MainWindow(_api);
            main.Show();
            Close();
        }
    }
}
