/*
 * Dialog that edits whether broadcasting is enabled and which port it uses. Save_Click validates
 * the port, writes both values into the shared settings object, saves it and closes the dialog
 * with a true result. OpenLive_Click opens a web page in the default browser.
 */
using System.Windows;
using System.Windows.Controls;

namespace Peldevik.Timing;

public partial class BroadcastSettingsWindow : Window
{
    private readonly AppSettings _settings;

    public BroadcastSettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        Localization.Apply(this, settings.Language);

        EnabledBox.IsChecked = settings.BroadcastEnabled;
        PortBox.Text = settings.BroadcastPort.ToString();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var language = SettingsStore.Load().Language;
        // A non-numeric or out-of-range port shows a localized message and leaves the dialog open
        // with nothing saved.
        if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535)
        {
            LocalizedDialog.Show(Localization.T("Port invalide : 1-65535.", language),
                Localization.T("Paramètres", language), language, this);
            return;
        }
        _settings.BroadcastEnabled = EnabledBox.IsChecked == true;
        _settings.BroadcastPort = port;
        SettingsStore.Save(_settings);
        DialogResult = true;
    }

    private void OpenLive_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed on .NET for a URL to open in the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://live.example/") { UseShellExecute = true });
    }
}
