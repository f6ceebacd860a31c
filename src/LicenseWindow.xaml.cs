/*
 * Sign-in dialog over a LicenseService. It shows the account and licence state, sends a sign-in or
 * an account creation, and closes with a true DialogResult once the service reports the station
 * unlocked. Its language comes from the saved settings, and every string it sets goes through
 * Localization in its French wording. Sign-out stays in the window and refreshes the shown state.
 */
using System.Windows;

namespace Peldevik.Timing;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _license;
    private readonly string _language;
    private bool _creating;

    public LicenseWindow(LicenseService license)
    {
        InitializeComponent();
        _license = license;
        // Normalize turns a missing or unknown saved code into the computer's UI language when the
        // catalog has it, else English.
        _language = LanguageCatalog.Normalize(SettingsStore.Load().Language);
        Localization.Apply(this, _language);
        EmailBox.Text = license.State.Email;
        Refresh();
    }

    private string L(string value) => Localization.T(value, _language);

    private void Refresh()
    {
        // Being signed in is judged by a non-blank email, not by the licence. A station signed in
        // with an inactive licence shows its email and the sign-out button along with the locked
        // state.
        var signedIn = !string.IsNullOrWhiteSpace(_license.State.Email);
        AccountText.Text = signedIn ? _license.State.Email : L("Déconnecté");
        StateText.Text = _license.IsUnlocked
            ? L(_license.IsOfflineMode ? "Prêt · licence hors ligne" : "Prêt")
            : L("Licence inactive · chronomètres verrouillés");
        SignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e) =>
        await SubmitAsync(() => _license.SignInAsync(EmailBox.Text.Trim(), PasswordBox.Password));

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // The first click turns the form into account creation; the second sends it.
        if (!_creating)
        {
            _creating = true;
            CreateButton.Content = L("CRÉER LE COMPTE");
            SignInButton.Visibility = Visibility.Collapsed;
            return;
        }
        await SubmitAsync(() => _license.CreateAccountAsync(EmailBox.Text.Trim(), PasswordBox.Password));
    }

    /// <summary>Closes once the server has unlocked this station; otherwise shows its refusal.</summary>
    private async Task SubmitAsync(Func<Task<LicenseResult>> call)
    {
        Message.Text = "";
        try
        {
            var result = await call();
            // This checks the service's state rather than result.Ok. If the server answers ok but
            // with the licence inactive, the error is null and the message shows license_inactive.
            if (_license.IsUnlocked)
            {
                DialogResult = true;
                return;
            }
            Message.Text = Localization.F("Erreur : {0}", _language, result.Error ?? "license_inactive");
        }
        catch (Exception exception)
        {
            // Network failures and timeouts thrown by the service end up here, shown with the
            // exception's message.
            Message.Text = Localization.F("Connexion impossible : {0}", _language, exception.Message);
        }
        // This is reached only when the window stays open, so the state text matches the answer
        // just received.
        Refresh();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await _license.SignOutAsync();
        PasswordBox.Clear();
        Refresh();
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false.
    /// </summary>
    private void Discover_Click(object sender, RoutedEventArgs e) => Close();
}
