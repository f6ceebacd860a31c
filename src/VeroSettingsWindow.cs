/*
 * Builds, entirely in code, a WPF dialog that edits VeroSettings: an enable switch, a serial port,
 * base and transmitter identifiers, a repetition count and a grid mapping Kart numbers to receiver
 * numbers. The grid starts from copies of the saved assignments, plus one row for every distinct
 * non-blank Kart number in the park that has no assignment yet. Save commits grid edits, validates
 * every field, and only then replaces Result with a new VeroSettings and sets DialogResult,
 * closing the window. Cancel or any failed check leaves Result as the settings passed in.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Peldevik.Timing;

public sealed class VeroSettingsWindow : Window
{
    /// <summary>
    /// Stack that AddHelp appends to; it is assigned before the first AddHelp call, which would
    /// otherwise fail.
    /// </summary>
    private readonly StackPanel panel;

    /// <summary>
    /// Holds the passed-in settings until a save passes every check.
    /// </summary>
    public VeroSettings Result { get; private set; }

    public VeroSettingsWindow(
        VeroSettings settings,
        IEnumerable<KartEntry> park,
        IEnumerable<string> usedPorts)
    {
        Result = settings;
        Title = "Afficheurs embarqués · myWER VERO";
        Width = 650;
        Height = 640;
        MinWidth = 600;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;

        // The button bar is docked bottom and added first so the grid, added last, fills the
        // remaining space.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var save = new Button { Content = "Enregistrer et connecter", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8), IsDefault = true };
        var cancel = new Button { Content = "Annuler", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8), IsCancel = true };
        actions.Children.Add(save);
        actions.Children.Add(cancel);

        panel = new StackPanel();
        DockPanel.SetDock(panel, Dock.Top);
        root.Children.Add(panel);

        var enabled = new CheckBox
        {
            Content = "Activer les afficheurs myWER VERO",
            IsChecked = settings.Enabled,
            Margin = new Thickness(0, 0, 0, 15)
        };
        panel.Children.Add(enabled);

        AddHelp("Émetteur USB / RS422 · 115 200 bauds (8N1)");
        var ports = new ComboBox
        {
            IsEditable = true,
            Text = settings.Port,
            ItemsSource = SerialPort.GetPortNames().OrderBy(x => x).ToArray()
        };
        panel.Children.Add(ports);
        var refreshPorts = new Button
        {
            Content = "Actualiser les ports USB",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0)
        };
        panel.Children.Add(refreshPorts);
        // Keeps the current text so a port already typed or chosen survives the item list being
        // replaced.
        refreshPorts.Click += (_, _) =>
        {
            var current = ports.Text;
            ports.ItemsSource = SerialPort.GetPortNames().OrderBy(x => x).ToArray();
            ports.Text = current;
        };

        AddHelp("Identifiant usine de la base (1 à 65535, généralement 1)");
        // Any text is accepted here; the range 1 to 65535 is only checked on save.
        var baseId = new TextBox { Text = settings.BaseId.ToString() };
        panel.Children.Add(baseId);

        AddHelp("Adresse de l’émetteur (1 à 14, généralement 1)");
        var txId = new TextBox { Text = settings.TransmitterId.ToString() };
        panel.Children.Add(txId);

        AddHelp("Envois par passage (1 à 4, conseillé : 3)");
        // If the saved count is not 1 to 4 nothing is selected, and save then falls back to 3.
        var repeats = new ComboBox { ItemsSource = new[] { 1, 2, 3, 4 }, SelectedItem = settings.Repetitions };
        panel.Children.Add(repeats);

        AddHelp("Associez le numéro décimal de chaque afficheur au Kart. Laissez 0 pour un Kart non équipé. Seuls les tours validés de la session en cours sont transmis.");
        // Copies each assignment so grid edits never touch the caller's settings before save.
        var rows = new ObservableCollection<VeroAssignment>(
            settings.Assignments.Select(x => new VeroAssignment { Kart = x.Kart, ReceiverId = x.ReceiverId }));
        // Kart match here is exact and case-sensitive, while save compares trimmed and
        // case-insensitive, so "a" and "A" both get rows and then fail the uniqueness check.
        foreach (var kart in park.Select(x => x.KartNumber).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            if (!rows.Any(x => x.Kart == kart)) rows.Add(new VeroAssignment { Kart = kart });

        var grid = new DataGrid { AutoGenerateColumns = false, ItemsSource = rows, CanUserAddRows = true, Margin = new Thickness(0, 10, 0, 10) };
        grid.Columns.Add(new DataGridTextColumn { Header = "Kart", Binding = new Binding("Kart"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Numéro de l’afficheur VERO", Binding = new Binding("ReceiverId"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        root.Children.Add(grid);

        save.Click += (_, _) =>
        {
            // Commits the cell then the row so the value being typed reaches rows before checks; a
            // failed commit keeps the dialog open.
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
                return;

            // Rows with receiver 0 mean an unequipped Kart and are dropped before validation.
            var effective = rows.Where(x => x.ReceiverId != 0).ToList();
            // Example: Karts "7" and "7 " both with receivers trim to the same key, so the
            // distinct count is one less than the row count and save is refused; receivers must be
            // 1 to 0xFFFFFD and unique too.
            if (!int.TryParse(baseId.Text, out int parsedBaseId) || parsedBaseId < 1 || parsedBaseId > 65535
                || !int.TryParse(txId.Text, out int parsedTransmitterId) || parsedTransmitterId < 1 || parsedTransmitterId > 14
                || effective.Any(x => string.IsNullOrWhiteSpace(x.Kart) || x.ReceiverId < 1 || x.ReceiverId >= 0xFFFFFE)
                || effective.Select(x => x.Kart.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != effective.Count
                || effective.Select(x => x.ReceiverId).Distinct().Count() != effective.Count)
            {
                MessageBox.Show(this, "Vérifiez les identifiants : chaque Kart et chaque afficheur doivent être uniques.", Title);
                return;
            }

            var port = ports.Text.Trim();
            // The port is only required and checked against decoder ports when enabled; disabled
            // saves keep whatever text is there, even blank.
            if (enabled.IsChecked == true && (string.IsNullOrWhiteSpace(port) || usedPorts.Contains(port, StringComparer.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "Choisissez un port COM disponible, différent de celui des décodeurs.", Title);
                return;
            }

            // Kart numbers are stored trimmed, matching the key used by the uniqueness check.
            Result = new VeroSettings
            {
                Enabled = enabled.IsChecked == true,
                Port = port,
                BaseId = parsedBaseId,
                TransmitterId = parsedTransmitterId,
                Repetitions = repeats.SelectedItem is int value ? value : 3,
                Assignments = effective.Select(x => new VeroAssignment { Kart = x.Kart.Trim(), ReceiverId = x.ReceiverId }).ToList()
            };
            DialogResult = true;
        };
    }

    /// <summary>
    /// Each call adds a label below the last control, so call order fixes the layout.
    /// </summary>
    private void AddHelp(string text) =>
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 6, 0, 4), TextWrapping = TextWrapping.Wrap });
}
