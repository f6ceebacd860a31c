/*
 * Lets the user edit the TV display part of an AppSettings object: the track name, the logo, the
 * checkered-flag animation and the mode of five TV channels. The constructor fills the controls
 * from the settings and from the texts built by TvTranslations. Apply writes the controls back
 * into the same object. Save_Click and OpenChannel_Click both call Apply and then
 * SettingsStore.Save before doing anything else. ModeValues and AnimationValues pair by index with
 * the translated lists shown in the combo boxes, so their orders must stay aligned.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Peldevik.Timing;

public partial class TvSettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly System.Windows.Controls.ComboBox[] _modeBoxes;
    /// <summary>
    /// Stored channel modes. Index i matches the i-th entry of the translated Modes list, and only
    /// "live" adds no period parameter to the channel URL.
    /// </summary>
    private static readonly string[] ModeValues = ["live", "jour", "semaine", "mois", "annee"];
    /// <summary>
    /// Stored animation keys, paired by index with the AnimationNames list that TvTranslations
    /// returns.
    /// </summary>
    private static readonly string[] AnimationValues = ["manga-girl-finish", "halloween-reaper", "christmas-santa-elf"];

    public TvSettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        Localization.Apply(this, settings.Language);
        _modeBoxes = [Mode1, Mode2, Mode3, Mode4, Mode5];
        TrackNameBox.Text = settings.TrackName;
        LogoPathBox.Text = settings.TvLogoPath;
        var tv = TvTranslations(settings.Language);
        AnimationGroup.Header = tv.Animation;
        CheckeredAnimationBox.Content = tv.Enable;
        AnimationDurationLabel.Text = tv.DurationLabel;
        CheckeredAnimationBox.IsChecked = settings.TvCheckeredAnimationEnabled;
        CheckeredAnimationChoice.ItemsSource = tv.AnimationNames;
        var animationIndex = Array.FindIndex(AnimationValues, x => x == settings.TvCheckeredAnimation);
        // An empty or unknown stored animation key gives -1, which falls back to the last entry,
        // index 2.
        CheckeredAnimationChoice.SelectedIndex = animationIndex >= 0 ? animationIndex : AnimationValues.Length - 1;
        // Shows the stored duration limited to 1–300 seconds, so a stored 0 appears as 1 and a
        // stored 500 as 300.
        AnimationDurationBox.Text = Math.Clamp(settings.TvCheckeredAnimationSeconds, 1, 300).ToString();
        for (var i = 0; i < _modeBoxes.Length; i++)
        {
            _modeBoxes[i].ItemsSource = tv.Modes;
            // When the stored list has fewer than five entries, ElementAtOrDefault yields null and
            // FindIndex gives -1. Math.Max then turns that into index 0, "live".
            _modeBoxes[i].SelectedIndex = Math.Max(0, Array.FindIndex(ModeValues, x => x == settings.TvChannelModes.ElementAtOrDefault(i)));
        }
        TextBlock[] labels = [Channel1Label, Channel2Label, Channel3Label, Channel4Label, Channel5Label];
        Button[] buttons = [OpenChannel1, OpenChannel2, OpenChannel3, OpenChannel4, OpenChannel5];
        for (var i = 0; i < 5; i++)
        {
            labels[i].Text = $"{tv.ChannelLabel} {i + 1}";
            buttons[i].Content = $"{tv.OpenChannel} {i + 1} ↗";
        }
    }

    private void ChooseLogo_Click(object sender, RoutedEventArgs e)
    {
        var language = _settings.Language;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localization.T("Choisir le logo de l’affichage TV", language),
            Filter = Localization.T("Images (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp", language),
        };
        if (dialog.ShowDialog() != true) return;
        // Chosen logos are copied into a per-user folder under local application data, and the
        // folder is created if it is missing.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELDEVIK", "Timing", "TV");
        Directory.CreateDirectory(directory);
        // Every chosen logo overwrites one file named logo plus its extension, so switching from
        // .png to .jpg leaves the old file behind while the path points at the new one. The logo
        // already in place is not copied onto itself.
        var destination = Path.Combine(directory, "logo" + Path.GetExtension(dialog.FileName).ToLowerInvariant());
        if (!string.Equals(Path.GetFullPath(dialog.FileName), destination, StringComparison.OrdinalIgnoreCase)) File.Copy(dialog.FileName, destination, true);
        LogoPathBox.Text = destination;
    }

    /// <summary>
    /// An empty path means no logo; it is stored only when Apply runs on save.
    /// </summary>
    private void RemoveLogo_Click(object sender, RoutedEventArgs e) => LogoPathBox.Text = "";

    /// <summary>
    /// Apply must run before Save so the file holds the current control values. Setting
    /// DialogResult closes the window and reports success to the caller.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Apply();
        SettingsStore.Save(_settings);
        DialogResult = true;
    }

    private void Apply()
    {
        // A blank track name is replaced by the translated default name rather than saved empty.
        _settings.TrackName = string.IsNullOrWhiteSpace(TrackNameBox.Text)
            ? Localization.T("Piste Karting", _settings.Language)
            : TrackNameBox.Text.Trim();
        _settings.TvLogoPath = LogoPathBox.Text;
        _settings.TvCheckeredAnimationEnabled = CheckeredAnimationBox.IsChecked == true;
        // The clamp turns a SelectedIndex of -1 (nothing selected) into the first animation.
        _settings.TvCheckeredAnimation = AnimationValues[Math.Clamp(CheckeredAnimationChoice.SelectedIndex, 0, AnimationValues.Length - 1)];
        // Unparsable text stores 60 seconds; parsed values are limited to 1–300, so "0" becomes 1.
        _settings.TvCheckeredAnimationSeconds = int.TryParse(AnimationDurationBox.Text, out var animationSeconds)
            ? Math.Clamp(animationSeconds, 1, 300) : 60;
        // Builds a new list of one mode per box; a box with no selection stores "live".
        _settings.TvChannelModes = _modeBoxes.Select(x => ModeValues[Math.Max(0, x.SelectedIndex)]).ToList();
    }

    private void OpenChannel_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the zero-based channel index as text. Tag "2" with mode "mois"
        // opens /tv?channel=3&period=mois, and a control without a numeric tag does nothing.
        if (sender is not System.Windows.FrameworkElement control || control.Tag is not string tag || !int.TryParse(tag, out var index))
            return;
        // Saves first, so the stored settings match what the window shows before the channel page
        // opens.
        Apply();
        SettingsStore.Save(_settings);
        var mode = _settings.TvChannelModes[index];
        var period = mode == "live" ? "" : "&period=" + mode;
        OpenBrowserWindow($"http://localhost:{_settings.WebPort}/tv?channel={index + 1}{period}");
    }

    private static void OpenBrowserWindow(string url)
    {
        // Tries Edge, then Chrome, each with --new-window. A failed start is swallowed and the
        // next one is tried. If both fail, the URL is handed to the shell, which opens it with the
        // default handler.
        foreach (var executable in new[] { "msedge.exe", "chrome.exe" })
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable)
                {
                    UseShellExecute = true,
                    ArgumentList = { "--new-window", url },
                });
                return;
            }
            catch { }
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// The Modes and AnimationNames arrays come back in the same order as ModeValues and
    /// AnimationValues, which the index pairing relies on.
    /// </summary>
    private static (
        string ChannelLabel,
        string OpenChannel,
        string[] Modes,
        string Animation,
        string Enable,
        string DurationLabel,
        string[] AnimationNames) TvTranslations(string language)
    {
        language = LanguageCatalog.Normalize(language);
        string t(string value) => Localization.T(value, language);
        string[] originals =
        [
            "Live - session en cours",
            "Meilleurs du jour",
            "Meilleurs de la semaine",
            "Meilleurs du mois",
            "Meilleurs de l’année",
        ];
        string[] animations =
        [
            "Manga Girl Finish",
            "Halloween Reaper",
            "Père Noël & lutin",
        ];
        return (
            t("Canal TV"),
            t("OUVRIR LE CANAL"),
            originals.Select(t).ToArray(),
            t("ANIMATION AU DRAPEAU À DAMIER"),
            t("Activer l’animation"),
            t("Durée (s)"),
            animations.Select(t).ToArray());
    }
}
