/*
 * Edits each stopwatch's connection, relay and beep settings on cloned copies, and writes them
 * back into the caller's list only when OK is clicked. Choosing a stopwatch first stores the
 * controls into the copy that was shown before, then loads the new one. The protocol list index
 * and the COM/IP radio buttons together encode the ConnectionKind. While the window is open it
 * subscribes to the decoder manager's raw data and echoes lines for the selected stopwatch.
 */
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Peldevik.Timing;

public partial class StopwatchWindow : Window
{
    /// <summary>
    /// Value is the text stored in RelayMode1/RelayMode2, and Label is its translation for the
    /// window's language.
    /// </summary>
    public sealed record RelayModeOption(string Value, string Label);

    /// <summary>
    /// Only Ok_Click writes into this caller-owned list, so closing the window any other way leaves
    /// it unchanged.
    /// </summary>
    private readonly List<StopwatchSettings> _targetItems;
    private readonly List<StopwatchSettings> _items;
    private readonly DecoderManager _decoders;
    private readonly string _language;
    /// <summary>
    /// Holds the copy whose values are in the controls; while it is null, SaveCurrent does nothing.
    /// </summary>
    private StopwatchSettings? _current;

    public IReadOnlyList<RelayModeOption> RelayModes { get; }
    /// <summary>
    /// A stored frequency that is not in this list is shown as 1000.
    /// </summary>
    public int[] BeepFrequencies { get; } = [500, 750, 1000, 1250, 1500, 2000];

    public StopwatchWindow(List<StopwatchSettings> items, DecoderManager decoders)
    {
        InitializeComponent();
        // The language is read from the settings file on disk, not taken from the caller.
        _language = LanguageCatalog.Normalize(SettingsStore.Load().Language);
        // Filled before DataContext is set because the property raises no change notice, so
        // bindings must find the full list when they first read it.
        RelayModes =
        [
            new("Aucun", L("Aucun")),
            new("Départ", L("Départ")),
            new("Drapeau", L("Drapeau")),
            new("Impulsion passage", L("Impulsion passage"))
        ];
        Localization.Apply(this, _language);
        DataContext = this;
        _targetItems = items;
        _items = items.Select(Clone).ToList();
        _decoders = decoders;
        StopwatchBox.ItemsSource = _items.Select(x => F("Chronomètre {0}", x.Number)).ToList();
        // Ports are listed before the first selection so that the stopwatch's SerialPort can be
        // matched in ComBox.
        RefreshPorts();
        StopwatchBox.SelectedIndex = 0;
        _decoders.RawDataReceived += OnRawData;
        // Detaches on close so the manager stops calling into a closed window.
        Closed += (_, _) => _decoders.RawDataReceived -= OnRawData;
    }

    private void Stopwatch_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Must run before _current changes, or the edits to the previously shown stopwatch would
        // be lost.
        SaveCurrent();
        if (StopwatchBox.SelectedIndex < 0)
            return;

        _current = _items[StopwatchBox.SelectedIndex];
        EnabledBox.IsChecked = _current.Enabled;
        // Index 0 is plain serial/UDP, 1 is MyWer, 2 is P3 and 3 is Ubidium; the COM radio carries
        // the serial-or-network choice separately.
        ProtocolBox.SelectedIndex = _current.Connection switch
        {
            ConnectionKind.UbidiumGrpc => 3,
            ConnectionKind.MylapsP3Serial => 2,
            ConnectionKind.MylapsP3Tcp => 2,
            ConnectionKind.MyWerSerial => 1,
            ConnectionKind.MyWerTcp => 1,
            _ => 0
        };
        ComRadio.IsChecked = _current.Connection is ConnectionKind.Serial or ConnectionKind.MyWerSerial or ConnectionKind.MylapsP3Serial;
        IpRadio.IsChecked = ComRadio.IsChecked != true;
        ComBox.SelectedItem = _current.SerialPort;
        IpBox.Text = _current.IpAddress;
        RemotePortBox.Text = _current.RemotePort.ToString();
        LocalPortBox.Text = _current.LocalPort.ToString();
        Relay1Box.SelectedValue = _current.RelayMode1;
        Relay2Box.SelectedValue = _current.RelayMode2;
        BeepEnabledBox.IsChecked = _current.BeepEnabled;
        BeepFrequencyBox.SelectedItem = BeepFrequencies.Contains(_current.BeepFrequencyHz) ? _current.BeepFrequencyHz : 1000;
        ReceivedBox.Clear();
        // Protocol_Changed ignores events until the window is loaded, so this call sets the port
        // field state for the first selection.
        UpdateProtocolUi();
    }

    private void SaveCurrent()
    {
        if (_current is null)
            return;
        _current.Enabled = EnabledBox.IsChecked == true;
        // For example, index 2 with COM checked gives MylapsP3Serial, and index 0 with IP checked
        // gives Udp.
        _current.Connection = ProtocolBox.SelectedIndex switch
        {
            3 => ConnectionKind.UbidiumGrpc,
            2 => ComRadio.IsChecked == true ? ConnectionKind.MylapsP3Serial : ConnectionKind.MylapsP3Tcp,
            1 => ComRadio.IsChecked == true ? ConnectionKind.MyWerSerial : ConnectionKind.MyWerTcp,
            _ => ComRadio.IsChecked == true ? ConnectionKind.Serial : ConnectionKind.Udp
        };
        _current.SerialPort = ComBox.SelectedItem?.ToString() ?? "COM1";
        _current.IpAddress = IpBox.Text.Trim();
        // Text that is not a number, or is outside 1–65535, falls back to the protocol's default;
        // "70000" with MyWerTcp becomes 4140.
        _current.RemotePort = Parse(RemotePortBox.Text, _current.Connection switch
        {
            ConnectionKind.UbidiumGrpc => 443,
            ConnectionKind.MyWerTcp => 4140,
            ConnectionKind.MylapsP3Tcp => 5403,
            _ => 2008
        });
        _current.LocalPort = Parse(LocalPortBox.Text, 2008);
        _current.RelayMode1 = Relay1Box.SelectedValue?.ToString() ?? "Aucun";
        _current.RelayMode2 = Relay2Box.SelectedValue?.ToString() ?? "Aucun";
        _current.BeepEnabled = BeepEnabledBox.IsChecked == true;
        _current.BeepFrequencyHz = BeepFrequencyBox.SelectedItem is int frequency ? frequency : 1000;
    }

    private void Protocol_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
            return;
        UpdateProtocolUi();
    }

    private void UpdateProtocolUi()
    {
        var ubidium = ProtocolBox.SelectedIndex == 3;
        var myWer = ProtocolBox.SelectedIndex == 1;
        var p3 = ProtocolBox.SelectedIndex == 2;
        ComRadio.IsEnabled = !ubidium;
        ComBox.IsEnabled = !ubidium;
        // Ubidium forces the IP choice; the other protocols keep whatever radio button was already
        // checked.
        IpRadio.IsChecked = ubidium || IpRadio.IsChecked == true;
        LocalPortBox.IsEnabled = !ubidium && !myWer && !p3;
        // The text is replaced only when it is empty or holds another protocol's default, so a
        // custom port survives a protocol switch; "4140" becomes "5403" on switching to P3, while
        // "6000" stays.
        if (ubidium && (RemotePortBox.Text is "2008" or "4140" or "5403" || string.IsNullOrWhiteSpace(RemotePortBox.Text)))
            RemotePortBox.Text = "443";
        else if (myWer && (RemotePortBox.Text is "2008" or "443" or "5403" || string.IsNullOrWhiteSpace(RemotePortBox.Text)))
            RemotePortBox.Text = "4140";
        else if (p3 && (RemotePortBox.Text is "2008" or "443" or "4140" || string.IsNullOrWhiteSpace(RemotePortBox.Text)))
            RemotePortBox.Text = "5403";
        else if (!ubidium && !myWer && !p3 && (RemotePortBox.Text is "443" or "4140" or "5403" || string.IsNullOrWhiteSpace(RemotePortBox.Text)))
            RemotePortBox.Text = "2008";
    }

    private void RefreshCom_Click(object sender, RoutedEventArgs e) => RefreshPorts();

    private void RefreshPorts()
    {
        // The previous choice is reselected after the list is rebuilt.
        var current = ComBox.SelectedItem;
        ComBox.ItemsSource = SerialPort.GetPortNames();
        ComBox.SelectedItem = current;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // The status request goes through the connection the manager already holds for this
        // stopwatch number, not through one built from the unsaved edits shown here.
        SaveCurrent();
        Append("> " + F("Test de connexion ({0})", _current?.Connection is ConnectionKind.Serial or ConnectionKind.MyWerSerial or ConnectionKind.MylapsP3Serial ? _current.SerialPort : $"{_current?.IpAddress}:{_current?.RemotePort}"));
        try
        {
            if (_current is null || !_decoders.Connections.TryGetValue(_current.Number, out var connection))
                throw new InvalidOperationException(L("Enregistrez d'abord afin de démarrer ce chronomètre."));
            await connection.RequestStatusAsync();
        }
        catch (Exception ex)
        {
            Append("! " + Localization.TranslateRuntime(ex.Message, _language));
        }
    }

    private async void TestBeep_Click(object sender, RoutedEventArgs e)
    {
        // Uses the frequency currently chosen in the box, even if it has not been stored yet.
        var frequency = BeepFrequencyBox.SelectedItem is int value ? value : 1000;
        try
        {
            await BeepService.PlayAsync(frequency, 50);
        }
        catch (Exception ex)
        {
            LocalizedDialog.Show(
                Localization.TranslateRuntime(ex.Message, _language),
                L("Tester le bip"),
                _language,
                this);
        }
    }

    private void OnRawData(int stopwatchNumber, string data)
    {
        // Only data for the selected stopwatch is shown, and BeginInvoke moves the append onto the
        // window's thread because the event can arrive from elsewhere.
        if (_current?.Number == stopwatchNumber)
            Dispatcher.BeginInvoke(() => Append($"{DateTime.Now:HH:mm:ss.fff}  {Localization.TranslateRuntime(data, _language)}"));
    }

    private void Append(string line)
    {
        ReceivedBox.AppendText(line + Environment.NewLine);
        ReceivedBox.ScrollToEnd();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrent();
        // Pairs items by index, so both lists must be in the same order; any extra items are
        // skipped.
        for (var index = 0; index < Math.Min(_targetItems.Count, _items.Count); index++)
            Copy(_items[index], _targetItems[index]);
        // Setting DialogResult closes the window and reports success to ShowDialog.
        DialogResult = true;
    }

    private string L(string value) => Localization.T(value, _language);
    private string F(string value, params object[] args) => Localization.F(value, _language, args);

    /// <summary>
    /// Port 0 and negative values also fall back, since only 1–65535 is accepted.
    /// </summary>
    private static int Parse(string text, int fallback) =>
        int.TryParse(text, out var value) && value is > 0 and < 65536 ? value : fallback;

    private static StopwatchSettings Clone(StopwatchSettings source)
    {
        var result = new StopwatchSettings();
        Copy(source, result);
        return result;
    }

    /// <summary>
    /// Every StopwatchSettings member that the window keeps must be listed here, or it is lost both
    /// when cloning and when writing back on OK.
    /// </summary>
    private static void Copy(StopwatchSettings source, StopwatchSettings target)
    {
        target.Number = source.Number;
        target.Enabled = source.Enabled;
        target.Connection = source.Connection;
        target.SerialPort = source.SerialPort;
        target.IpAddress = source.IpAddress;
        target.RemotePort = source.RemotePort;
        target.LocalPort = source.LocalPort;
        target.RelayMode1 = source.RelayMode1;
        target.RelayMode2 = source.RelayMode2;
        target.BeepEnabled = source.BeepEnabled;
        target.BeepFrequencyHz = source.BeepFrequencyHz;
    }
}
