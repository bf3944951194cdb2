using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OceanMonitor2;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
        TitleText.Text = AppSettings.T("settings.title");
        ServerLabel.Text = AppSettings.T("settings.server");
        BtnSaveServer.Content = AppSettings.T("settings.serversave");
        LanguageLabel.Text = AppSettings.T("settings.language");
        ThemeLabel.Text = AppSettings.T("settings.theme");
        UpdateLabel.Text = AppSettings.T("settings.update");
        BtnCheck.Content = AppSettings.T("settings.check");
        ServerBox.Text = AppSettings.ServerUrl;
        // The current values are selected before the handlers may act, so opening the page saves
        // nothing.
        LanguageBox.SelectedItem = LanguageBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == AppSettings.Language);
        ThemeBox.SelectedItem = ThemeBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == AppSettings.Theme);
    }

    /// <summary>
    /// Running pages keep the ApiService they were given, so the new address applies after a
    /// restart.
    /// </summary>
    private void SaveServer_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.ServerUrl = ServerBox.Text;
        AppSettings.Save();
        ServerBox.Text = AppSettings.ServerUrl;
        StatusText.Text = AppSettings.T("settings.serverrestart");
    }

    /// <summary>
    /// Captions are set once when each page is built, so the new language shows after a restart.
    /// </summary>
    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || LanguageBox.SelectedItem is not ComboBoxItem item) return;
        AppSettings.Language = (string)item.Tag;
        AppSettings.Save();
        StatusText.Text = AppSettings.T("settings.restart");
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || ThemeBox.SelectedItem is not ComboBoxItem item) return;
        AppSettings.Theme = (string)item.Tag;
        AppSettings.Save();
    }

    private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        => StatusText.Text = AppSettings.T("settings.noupdate");
}
