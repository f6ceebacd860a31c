/*
 * Runs the main window of a timing application: it loads and completes the persisted settings,
 * builds a TimingEngine, sends decoder passings into that engine and posts engine events back to
 * the UI thread through the Dispatcher. Network services and decoders start only after the first
 * render, once a license heartbeat has run. A one-second DispatcherTimer drives license
 * heartbeats, a full display refresh and the automatic finish under the checkered flag. Planned
 * sessions and the kart park are edited here and kept aligned. SaveCurrentSession copies form
 * fields into the selected PlannedSession, LoadCurrentSession does the reverse, and
 * SyncSessionsWithPark rebuilds every start list from the park.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;

namespace Peldevik.Timing;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared timing state for the whole window: decoder passings are fed into it, and every
    /// display, print and export reads standings, laps and receptions back from it.
    /// </summary>
    private readonly TimingEngine _engine;
    /// <summary>
    /// Null unless the VERO output is enabled, licensed and its port is free; RestartVero and
    /// StopServices null it before disposing the old connection, so SendVeroPassing never reaches a
    /// disposed instance.
    /// </summary>
    private VeroConnection? _vero;
    private readonly AudioBeeper _audioBeeper;
    /// <summary>
    /// Both helpers read _settings.Language on every call, so they work from the first line of the
    /// constructor because the field initializer below has already loaded the settings.
    /// </summary>
    private string L(string value) => Localization.T(value, _settings.Language);
    private string LF(string value, params object[] args) => Localization.F(value, _settings.Language, args);
    private AppSettings _settings = SettingsStore.Load();
    private readonly DecoderManager _decoders = new();
    private LocalWebServer? _web;
    private LiveInternetPublisher? _liveInternet;
    private EliteBroadcastServer? _broadcast;
    private BridgeClient? _bridge;
    /// <summary>
    /// The tick also counts the license heartbeat interval in _licenseHeartbeatTicks, so changing
    /// this interval changes how often the heartbeat runs.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly LicenseService _license = new();
    /// <summary>
    /// Counts timer ticks up to 60, which is about one minute at the one-second interval, before
    /// the next license heartbeat.
    /// </summary>
    private int _licenseHeartbeatTicks;
    /// <summary>
    /// Keeps the automatic-finish dialog to one showing per race; StartRace_Click sets it back to
    /// false.
    /// </summary>
    private bool _autoFinishShown;
    /// <summary>
    /// Guards the startup sequence in MainWindow_ContentRendered so that services start only once,
    /// even if the event is raised again.
    /// </summary>
    private bool _startupCompleted;
    /// <summary>
    /// Transponders that have already raised a low-battery alert, compared case-insensitively; it
    /// is cleared on race start and on session reset so the alerts can appear again.
    /// </summary>
    private readonly HashSet<string> _batteryAlerts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of the newest reception shown in FrameGrid; Refresh uses it to pick only new
    /// receptions for battery alerts and to decide whether to auto-scroll.
    /// </summary>
    private long _lastDisplayedReception;
    /// <summary>
    /// The planned session whose values are in the form; SaveCurrentSession and LoadCurrentSession
    /// move data between it and the input boxes.
    /// </summary>
    private PlannedSession? _selectedSession;
    private bool _receptionAutoScroll = true;
    /// <summary>
    /// Fingerprint of the current live grid columns; setting it to an empty string forces
    /// ConfigureLiveColumns to rebuild them on the next Refresh.
    /// </summary>
    private string _liveColumnsSignature = "";
    /// <summary>
    /// Working copies of the saved lists; SavePark and SaveCurrentSession write them back into
    /// _settings before saving.
    /// </summary>
    public ObservableCollection<KartEntry> Park { get; }
    public ObservableCollection<PlannedSession> Sessions { get; }

    /// <summary>
    /// Category names offered for karts, filled from the settings and extended by
    /// CaptureCategories; names are added but never removed here.
    /// </summary>
    public ObservableCollection<string> Categories { get; }

    /// <summary>
    /// The order of the steps matters: named controls exist only after InitializeComponent, the
    /// settings are completed before the engine receives them, and the engine must exist before its
    /// events are wired.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The language code is normalized before the menu is built and the window is translated,
        // because both compare against it.
        _settings.Language = LanguageCatalog.Normalize(_settings.Language);
        BuildLanguageMenu();
        Localization.Apply(this, _settings.Language);
        var version = typeof(MainWindow).Assembly.GetName().Version;
        // Only major, minor and build are shown, and a missing assembly version shows as 0.0.0.
        ProductVersionText.Text = $"TimeControl 1 - version {version?.Major ?? 0}.{version?.Minor ?? 0}.{version?.Build ?? 0}";
        NormalizeSettings();
        _engine = new TimingEngine(_settings);
        // The beeper reports its messages through a callback that posts to the Dispatcher, so the
        // status bar is only updated on the UI thread.
        _audioBeeper = new AudioBeeper(message => Dispatcher.BeginInvoke(() => SetStatus(message, false)));
        Categories = new ObservableCollection<string>(_settings.KnownCategories.OrderBy(x => x));
        // Both collections are built from the lists already deduplicated by NormalizeSettings.
        Park = new ObservableCollection<KartEntry>(_settings.Park);
        Sessions = new ObservableCollection<PlannedSession>(_settings.PlannedSessions);
        DataContext = this;
        ParkGrid.ItemsSource = Park;
        SessionSelector.ItemsSource = Sessions;
        // With no saved sessions, one session is created with the number Sessions.Count + 1, which
        // is 1, scheduled ten minutes from now, so the selectors always have an item at index 0.
        if (Sessions.Count == 0) Sessions.Add(CreateSession(LF("Session {0}", Sessions.Count + 1), DateTime.Today.Add(DateTime.Now.TimeOfDay).AddMinutes(10)));
        // Aligns each session's start list with the park before the first session is shown.
        SyncSessionsWithPark();
        // Setting the index raises SessionSelector_Changed; the item is not null here, so that
        // handler sets _selectedSession and fills the form even before the window has loaded.
        SessionSelector.SelectedIndex = 0;
        ResultsSessionSelector.ItemsSource = Sessions;
        ResultsSessionSelector.SelectedIndex = 0;
        RefreshSessionQueue();
        // Passings go straight from the decoders into the engine without going through the
        // Dispatcher; only the UI reactions below are marshalled.
        _decoders.PassingReceived += _engine.ProcessAsync;
        _decoders.StatusChanged += (number, status) => Dispatcher.BeginInvoke(() => SetStatus(LF("Chronomètre {0} · {1}", number, Localization.TranslateRuntime(status, _settings.Language)), true));
        _engine.PassingReadyForBeep += OnPassingAccepted;
        // Refresh touches controls, so engine change notifications are posted to the UI thread
        // rather than run where the engine raised them.
        _engine.Changed += () => Dispatcher.BeginInvoke(Refresh);
        _timer.Tick += Timer_Tick;
        _timer.Start();
        // Saved column widths are applied again and the window is translated again once the visual
        // tree has loaded.
        Loaded += (_, _) =>
        {
            ApplyLiveColumnWidths();
            Localization.Apply(this, _settings.Language);
        };
        ContentRendered += MainWindow_ContentRendered;
    }

    /// <summary>
    /// Creates one checkable item per catalog language; Tag carries the code that Language_Click
    /// reads, and the current language is checked with a case-insensitive match.
    /// </summary>
    private void BuildLanguageMenu()
    {
        LanguageMenuItem.Items.Clear();
        foreach (var language in LanguageCatalog.All)
        {
            var item = new MenuItem
            {
                Header = language.MenuLabel,
                Tag = language.Code,
                ToolTip = $"{language.IocCode} · {language.CultureName}",
                IsCheckable = true,
                IsChecked = language.Code.Equals(_settings.Language, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += Language_Click;
            LanguageMenuItem.Items.Add(item);
        }
    }

    /// <summary>
    /// Startup work that needs the network runs here, after the first paint, so the window appears
    /// before update checks and service start.
    /// </summary>
    private async void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        if (_startupCompleted) return;
        _startupCompleted = true;
        // Yielding at ApplicationIdle lets the Dispatcher finish rendering and input work before
        // the slower calls below begin.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        await CheckForUpdates();
        // The heartbeat must come before StartServices, because StartServices reads IsUnlocked to
        // decide whether decoders and the VERO output may start.
        await _license.HeartbeatAsync();
        // The license window opens by itself only once across runs: the flag is saved before the
        // window opens.
        if (!_license.IsUnlocked && !_settings.LicenseWelcomeShown)
        {
            _settings.LicenseWelcomeShown = true;
            SettingsStore.Save(_settings);
            ShowLicenseWindow();
        }

        UpdateLicenseUi();
        await StartServices();
    }

    /// <summary>
    /// Makes the loaded settings complete enough for the rest of the window, so that later code can
    /// iterate every list without null checks.
    /// </summary>
    private void NormalizeSettings()
    {
        _settings.Vero ??= new VeroSettings();
        _settings.Vero.Assignments ??= [];
        // A blank track name, or one still equal to the untranslated default, is replaced by the
        // default in the current language.
        if (string.IsNullOrWhiteSpace(_settings.TrackName) || _settings.TrackName == "Piste Karting") _settings.TrackName = L("Piste Karting");
        _settings.Stopwatches ??= [];
        // Pads the list to exactly ten stopwatches numbered from Count + 1; with three saved
        // entries, numbers 4 to 10 are added, and only a stopwatch numbered 1 can start enabled.
        for (var number = _settings.Stopwatches.Count + 1; number <= 10; number++)
            _settings.Stopwatches.Add(new StopwatchSettings { Number = number, Enabled = number == 1 });
        if (_settings.Stopwatches.Count > 10) _settings.Stopwatches = _settings.Stopwatches.Take(10).ToList();
        var allowedFrequencies = new HashSet<int> { 500, 750, 1000, 1250, 1500, 2000 };
        foreach (var stopwatch in _settings.Stopwatches)
            if (!allowedFrequencies.Contains(stopwatch.BeepFrequencyHz)) stopwatch.BeepFrequencyHz = 1000;
        _settings.Park ??= [];
        _settings.KnownCategories ??= [];
        _settings.PlannedSessions ??= [];
        _settings.TimingChannels ??= [];
        _settings.SectorDefinitions ??= [];
        // Park entries and each session's starters are reduced to one entry per kart number by
        // DeduplicateKarts.
        _settings.Park = DeduplicateKarts(_settings.Park);
        foreach (var session in _settings.PlannedSessions)
        {
            session.Starters ??= [];
            session.Starters = DeduplicateKarts(session.Starters);
        }
        _settings.TvChannelModes ??= [];
        var defaultModes = new[] { "live", "jour", "semaine", "mois", "annee" };
        while (_settings.TvChannelModes.Count < 5) _settings.TvChannelModes.Add(defaultModes[_settings.TvChannelModes.Count]);
        if (_settings.TvChannelModes.Count > 5) _settings.TvChannelModes = _settings.TvChannelModes.Take(5).ToList();
    }

    /// <summary>
    /// Restarts every background service from the current settings; the settings dialogs call it
    /// again after a change, so it always stops the old services first.
    /// </summary>
    private async Task StartServices()
    {
        await StopServices();
        var warnings = new List<string>();
        // Each service starts inside its own try block, so one failure becomes a warning in the
        // status bar and does not keep the later services from starting.
        try
        {
            _web = new LocalWebServer(_engine);
            await _web.StartAsync(_settings.WebPort);
        }
        catch (Exception ex) { warnings.Add("TV: " + ex.Message); }

        try
        {
            _liveInternet = new LiveInternetPublisher(_engine, _license);
            _liveInternet.StatusChanged += OnLiveInternetStatus;
            await _liveInternet.StartAsync();
        }
        catch (Exception ex) { warnings.Add("Live Internet: " + ex.Message); }

        // The broadcast server is created only when it is enabled in the settings; otherwise
        // _broadcast stays null after StopServices.
        if (_settings.BroadcastEnabled)
            try { _broadcast = new EliteBroadcastServer(_engine); await _broadcast.StartAsync(_settings.BroadcastPort); }
            catch (Exception ex) { warnings.Add("Diffusion: " + ex.Message); }

        try
        {
            _bridge = new BridgeClient(_engine);
            await _bridge.StartAsync(_settings.BridgeUrl, _settings.BridgeToken);
        }
        catch (Exception ex) { warnings.Add("Bridge: " + ex.Message); }

        // Decoders start only with an unlocked license; their start reports its problems as
        // strings, which are added to the warnings.
        if (_license.IsUnlocked)
            warnings.AddRange(await _decoders.StartAsync(_settings.Stopwatches));
        else warnings.Add(L("Licence inactive · chronomètres verrouillés"));

        try { await RestartVero(); }
        catch (Exception ex) { warnings.Add("VERO : " + ex.Message); }

        // The status dot is green only when there is no warning at all; a locked license alone
        // already turns it red.
        warnings = warnings.Select(x => Localization.TranslateRuntime(x, _settings.Language)).ToList();
        SetStatus(warnings.Count == 0
            ? _license.IsOfflineMode ? L("Prêt · licence hors ligne") : L("Prêt")
            : LF("Prêt avec alerte · {0}", string.Join(" · ", warnings)),
            warnings.Count == 0);
        UpdateUrl();
    }

    /// <summary>
    /// Tears down every service; it is also the first step of StartServices, so it must work when
    /// nothing was started.
    /// </summary>
    private async Task StopServices()
    {
        // The VERO handler is detached first, so that no accepted passing reaches the connection
        // while it is being disposed.
        _engine.PassingAccepted -= SendVeroPassing;
        // The field is cleared before the await, so SendVeroPassing sees null and returns during
        // disposal.
        var oldVero = _vero; _vero = null;
        if (oldVero != null) await oldVero.DisposeAsync();
        await _decoders.StopAsync();
        if (_web != null) await _web.DisposeAsync();
        if (_liveInternet != null)
        {
            _liveInternet.StatusChanged -= OnLiveInternetStatus;
            await _liveInternet.DisposeAsync();
        }
        if (_broadcast != null) await _broadcast.DisposeAsync();
        if (_bridge != null) await _bridge.DisposeAsync();
        // Clearing the fields makes a second call skip services that are already disposed.
        _web = null; _liveInternet = null; _broadcast = null; _bridge = null;
    }
    /// <summary>
    /// Live Internet status may arrive from another thread, so it is posted to the Dispatcher and
    /// translated before display.
    /// </summary>
    private void OnLiveInternetStatus(string message, bool ok) => Dispatcher.BeginInvoke(() => SetStatus(Localization.TranslateRuntime(message, _settings.Language), ok));

    /// <summary>
    /// Replaces the VERO connection from the current settings; callers catch the IOException thrown
    /// for a busy port and show it as a status or warning.
    /// </summary>
    private async Task RestartVero()
    {
        _engine.PassingAccepted -= SendVeroPassing;
        var oldVero = _vero; _vero = null;
        if (oldVero != null) await oldVero.DisposeAsync();
        if (!_settings.Vero.Enabled || !_license.IsUnlocked) return;
        // The VERO port may not be one used by an enabled serial stopwatch; the comparison ignores
        // case, so "com3" matches "COM3".
        if (VeroUsedPorts().Contains(_settings.Vero.Port, StringComparer.OrdinalIgnoreCase))
            throw new IOException("Port COM déjà utilisé par un décodeur.");
        _vero = new VeroConnection(_settings.Vero);
        // The status dot turns green only for the message that contains the acknowledgment text;
        // every other VERO message is shown in red.
        _vero.StatusChanged += message => Dispatcher.BeginInvoke(() => SetStatus(message, message.Contains("accusé de réception reçu")));
        // The handler is attached only after the connection exists, and both teardown paths remove
        // it first, which prevents double subscription.
        _engine.PassingAccepted += SendVeroPassing;
    }

    /// <summary>
    /// Returns the serial ports of enabled stopwatches whose connection is one of the three serial
    /// kinds; network stopwatches add nothing.
    /// </summary>
    private IEnumerable<string> VeroUsedPorts()
        => _settings.Stopwatches.Where(x => x.Enabled && x.Connection is ConnectionKind.Serial or ConnectionKind.MyWerSerial or ConnectionKind.MylapsP3Serial).Select(x => x.SerialPort);

    /// <summary>
    /// After a confirmed dialog the new VERO settings are saved and the connection is rebuilt; a
    /// failure shows in the status bar instead of closing the dialog path.
    /// </summary>
    private async void VeroSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed()) return;
        var window = new VeroSettingsWindow(_settings.Vero, Park, VeroUsedPorts()) { Owner = this };
        if (window.ShowDialog() != true) return;
        _settings.Vero = window.Result;
        SettingsStore.Save(_settings);
        try
        {
            await RestartVero();
            SetStatus(_settings.Vero.Enabled ? "VERO : port ouvert · en attente du prochain tour" : "Afficheurs VERO désactivés", true);
        }
        catch (Exception ex) { SetStatus("VERO : " + ex.Message, false); }
    }

    /// <summary>
    /// Builds a display frame for each accepted passing. The id of the current session is taken
    /// now, and the predicate passed with the frame reports true only while that same session is
    /// current (null and null also count as a match) and the license is still unlocked.
    /// </summary>
    private void SendVeroPassing(Passing passing)
    {
        if (_vero == null || !_license.IsUnlocked) return;
        try
        {
            var sessionId = _engine.CurrentSession?.Id;
            var frame = _engine.BuildVeroFrame(passing, _settings.Vero);
            // BuildVeroFrame can return null, and then nothing is queued.
            if (frame != null) _vero?.Enqueue(frame, () =>
            {
                var current = _engine.CurrentSession;
                return ((sessionId is null && current is null) || current?.Id == sessionId) && _license.IsUnlocked;
            });
        }
        catch (Exception ex) { Dispatcher.BeginInvoke(() => SetStatus("VERO : " + ex.Message, false)); }
    }

    /// <summary>
    /// Looks up the stopwatch that produced the passing; if no configured stopwatch has that
    /// number, no beep is requested.
    /// </summary>
    private void OnPassingAccepted(Passing passing)
    {
        var stopwatch = _settings.Stopwatches.FirstOrDefault(x => x.Number == passing.StopwatchNumber);
        if (stopwatch == null) return;
        // The beeper receives the stopwatch's own on/off flag and frequency, so a disabled beep is
        // still passed on as a request.
        try { _audioBeeper.Request(stopwatch.BeepEnabled, stopwatch.BeepFrequencyHz, 50, 100); }
        catch (Exception ex) { Dispatcher.BeginInvoke(() => SetStatus(LF("Bip chronomètre {0} ignoré · {1}", stopwatch.Number, ex.Message), false)); }
    }

    /// <summary>
    /// Runs every second: a heartbeat about once a minute, a full Refresh, and the automatic finish
    /// of the running session.
    /// </summary>
    private async void Timer_Tick(object? sender, EventArgs e)
    {
        // The counter is incremented before the test, so the heartbeat runs on ticks 60, 120 and
        // so on, not on the first tick.
        if (++_licenseHeartbeatTicks >= 60)
        {
            _licenseHeartbeatTicks = 0;
            var state = await _license.HeartbeatAsync();
            // Decoders stop only when the heartbeat failed, the license is locked and decoders are
            // running; a failed heartbeat with an unlocked license changes nothing.
            if (!state.Ok && !_license.IsUnlocked && _decoders.IsRunning)
            {
                await _decoders.StopAsync();
                SetStatus(L("Licence inactive · chronomètres arrêtés"), false);
            }
        }
        Refresh();
        if (_engine.CurrentSession == null) return;

        // When the engine reports that the finish condition is met, the checkered flag is raised
        // once and the method returns; later ticks then wait for the finishers.
        if (_engine.CurrentFlag != RaceFlag.Checkered && _engine.ShouldAutoFinish())
        {
            _engine.SetFlag(RaceFlag.Checkered);
            SetStatus(LF("Temps écoulé · damier · attente des participants (0/{0})", _engine.ExpectedFinishers), true);
            Refresh();
            return;
        }

        if (_engine.CurrentFlag == RaceFlag.Checkered)
        {
            // Until every expected participant has crossed under the checkered flag, only the
            // count is shown, for example 3/8.
            if (!_engine.HaveAllPassedCheckered())
            {
                SetStatus(LF("Damier · {0}/{1} participants arrivés", _engine.CheckeredFinishers, _engine.ExpectedFinishers), true);
                return;
            }
            // Standings are frozen before the session ends, and decoders stop afterwards, so no
            // late passing can change the frozen classification.
            _engine.FreezeClassification();
            _engine.EndSession();
            await _decoders.StopAsync();
            SetStatus(L("Tous les participants sont arrivés · course et chronomètres arrêtés"), true);
            if (!_autoFinishShown)
            {
                _autoFinishShown = true;
                LocalizedDialog.Show(L("Tous les participants ont franchi la ligne sous le damier.\nLa course et le décodeur sont arrêtés."), L("Arrivée automatique"), _settings.Language, this);
            }
        }
    }

    /// <summary>
    /// Rebuilds every live display from the engine: title, clock, start/stop button, standings,
    /// reception list and lap chart. It is called every second and after each engine change, so it
    /// must stay cheap and have no side effect beyond the UI and the alert set.
    /// </summary>
    private void Refresh()
    {
        var s = _engine.Snapshot();
        RaceTitle.Text = _engine.CurrentSession?.Name ?? Localization.T("ARRÊT", _settings.Language);
        // Elapsed time is counted from the session's StartedAt to the local clock now.
        var elapsed = _engine.CurrentSession == null ? TimeSpan.Zero : DateTimeOffset.Now - _engine.CurrentSession.StartedAt;
        // Lap races count up the elapsed time; timed modes count down, so 754 remaining seconds
        // show as -00:12:34.
        RaceClock.Text = _engine.CurrentSession == null
            ? "00:00:00"
            : _engine.CurrentFinishMode == FinishMode.Tours ? $"{elapsed:hh\\:mm\\:ss}" : $"-{TimeSpan.FromSeconds(s.RemainingSeconds):hh\\:mm\\:ss}";
        SessionActionButton.Content = Localization.T(_engine.CurrentSession == null ? "LANCER LA SESSION" : "ARRÊTER LA SESSION", _settings.Language);
        // Green means a session can be started and red means it can be stopped, matching the
        // button text above.
        SessionActionButton.Background = new SolidColorBrush(_engine.CurrentSession == null
            ? Color.FromRgb(53, 168, 83)
            : Color.FromRgb(220, 65, 55));
        // Columns are rebuilt only when the sector layout or pit display changed, before the rows
        // are bound.
        ConfigureLiveColumns(s);
        // Each standing becomes a StandingRow with formatted strings; sector values are copied
        // into a case-insensitive map so the sector columns can find them regardless of case.
        LiveGrid.ItemsSource = s.Standings.Select(x => new StandingRow(
            x.Position,
            x.Kart,
            x.Class,
            x.Driver,
            x.Laps,
            (x.SectorMilliseconds ?? new Dictionary<string, long>()).ToDictionary(kv => kv.Key, kv => FormatOptional(kv.Value), StringComparer.OrdinalIgnoreCase),
            FormatOptional(x.LastLapMilliseconds),
            FormatOptional(x.BestLapMilliseconds),
            FormatGap(x.GapMilliseconds, x.Position == 1),
            s.RequiredPitStops > 0 ? $"{x.PitStops}/{s.RequiredPitStops}" : x.PitStops.ToString(),
            FormatOptional(x.PitTimeMilliseconds)))
            .ToList();
        var receptions = _engine.GetPassings();
        // Collects only receptions newer than the last displayed one, from a real transponder
        // rather than the FLAG loop, with a battery level of 2 or more; _batteryAlerts.Add returns
        // false for a transponder already alerted, so each transponder alerts once until the set
        // is cleared.
        var lowBatteries = receptions.Where(x => x.Number > _lastDisplayedReception
            && x.Passing.Loop != "FLAG" && x.Passing.Battery >= 2
            && _batteryAlerts.Add(x.Passing.Transponder))
            .Select(x => _engine.GetIdentity(x.Passing.Transponder) + " · Transpondeur " + x.Passing.Transponder).ToList();
        // FLAG rows show the stored identity and dashes in place of transponder data; rejected
        // passings are drawn white on black so ValidatePassing_Click can ask for exactly those
        // rows.
        var displayedReceptions = receptions.Select(x => new ReceptionRow(
            x.Number,
            x.Passing.Timestamp.ToString("HH:mm:ss.fff"),
            DisplayChannel(x.Passing.Loop),
            x.Passing.Loop == "FLAG" ? x.Identity : _engine.GetIdentity(x.Passing.Transponder),
            FormatReceptionTime(x),
            x.Passing.Power,
            x.Passing.Loop == "FLAG" ? "-" : x.Passing.BatteryLabel ?? FormatBattery(x.Passing.Battery),
            x.Passing.Loop != "FLAG" && x.Passing.Battery >= 2,
            x.Passing.Loop == "FLAG" ? "-" : x.Passing.Transponder,
            x.IsRejected ? Brushes.Black : FlagBackground(x.Flag),
            x.IsRejected ? Brushes.White : FlagForeground(x.Flag),
            x.IsRejected)).ToList();
        FrameGrid.ItemsSource = displayedReceptions;
        var latestDisplayed = displayedReceptions.LastOrDefault();
        // Scrolls only when auto-scroll is on and a newer reception arrived, so a user scrolling
        // back is not pulled down by refreshes that bring no new data.
        if (_receptionAutoScroll && latestDisplayed != null && latestDisplayed.Number != _lastDisplayedReception) FrameGrid.ScrollIntoView(latestDisplayed);
        // An empty list resets the marker to 0, so after a reset all later receptions count as
        // new.
        _lastDisplayedReception = latestDisplayed?.Number ?? 0;
        // The dialog is posted rather than shown inline, so this Refresh finishes before the modal
        // window opens.
        if (lowBatteries.Count > 0)
            Dispatcher.BeginInvoke(() => LocalizedDialog.Show(LF("Batterie transpondeur à 25 % ou moins :\n\n{0}", string.Join("\n", lowBatteries)),
                L("Alerte batterie"), _settings.Language, this));
        RefreshLapChart();
    }

    /// <summary>
    /// Rebuilds the live standings columns when the sector names or pit display change. The
    /// signature is the joined sector names plus the pit flag, for example "S1|S2|pit:True"; when
    /// it is unchanged and columns exist, nothing is rebuilt, which keeps the widths the user set.
    /// </summary>
    private void ConfigureLiveColumns(LiveSnapshot snapshot)
    {
        var signature = string.Join("|", snapshot.SectorNames) + $"|pit:{snapshot.PitStopsEnabled}";
        if (_liveColumnsSignature == signature && LiveGrid.Columns.Count > 0) return;
        _liveColumnsSignature = signature;
        LiveGrid.AutoGenerateColumns = false;
        LiveGrid.Columns.Clear();
        AddTextColumn(LiveGrid, "#", "Position", .48, 42, centered: true);
        AddTextColumn(LiveGrid, "Nr.", "Kart", .65, 58, centered: true);
        AddTextColumn(LiveGrid, Localization.T("Catégorie", _settings.Language), "Category", .95, 80);
        AddTextColumn(LiveGrid, Localization.T("NOM", _settings.Language), "Driver", 1.55, 110);
        AddTextColumn(LiveGrid, Localization.T("Tours", _settings.Language), "Laps", .62, 55, centered: true);
        // One sector column per snapshot sector, in snapshot order, between laps and last lap; the
        // column count then changes with the sector count, and saved widths match only when the
        // counts are equal.
        foreach (var sector in snapshot.SectorNames) AddSectorColumn(LiveGrid, sector, .82, 70);
        AddTextColumn(LiveGrid, Localization.T("Dernier tour", _settings.Language), "LastLap", 1, 90, centered: true);
        AddTextColumn(LiveGrid, Localization.T("Meilleur tour", _settings.Language), "BestLap", 1, 90, centered: true);
        AddTextColumn(LiveGrid, Localization.T("Écart", _settings.Language), "Gap", .9, 75, centered: true);
        if (snapshot.PitStopsEnabled)
        {
            AddTextColumn(LiveGrid, Localization.T("Arrêts", _settings.Language), "PitStops", .65, 55, centered: true);
            AddTextColumn(LiveGrid, Localization.T("Temps stands", _settings.Language), "PitTime", 1, 90, centered: true);
        }
        // The columns exist only from here on, so the saved widths are applied to each new set.
        ApplyLiveColumnWidths();
    }

    /// <summary>
    /// Adds a star-sized column bound to a row property; centered columns look up the two shared
    /// styles, and if a style resource is missing, TryFindResource yields null and the default
    /// style is used.
    /// </summary>
    private void AddTextColumn(DataGrid grid, string header, string path, double starWidth, double minWidth, bool centered = false)
        => grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(path),
            Width = new DataGridLength(starWidth, DataGridLengthUnitType.Star),
            MinWidth = minWidth,
            ElementStyle = centered ? TryFindResource("CenteredCellText") as Style : null,
            HeaderStyle = centered ? TryFindResource("CenteredColumnHeader") as Style : null
        });

    /// <summary>
    /// Every sector column binds the whole SectorValues map and passes its own sector name as the
    /// converter parameter, so one row type serves any number of sectors.
    /// </summary>
    private void AddSectorColumn(DataGrid grid, string sector, double starWidth, double minWidth)
        => grid.Columns.Add(new DataGridTextColumn
        {
            Header = sector,
            Binding = new System.Windows.Data.Binding("SectorValues") { Converter = SectorValueConverter.Instance, ConverterParameter = sector },
            Width = new DataGridLength(starWidth, DataGridLengthUnitType.Star),
            MinWidth = minWidth,
            ElementStyle = TryFindResource("CenteredCellText") as Style,
            HeaderStyle = TryFindResource("CenteredColumnHeader") as Style
        });

    /// <summary>
    /// Toggles auto-scroll; turning it back on jumps at once to the newest reception.
    /// </summary>
    private void ReceptionScrollButton_Click(object sender, RoutedEventArgs e)
    {
        _receptionAutoScroll = !_receptionAutoScroll;
        ReceptionScrollButton.Content = _receptionAutoScroll ? "⏸" : "▶";
        ReceptionScrollButton.ToolTip = _receptionAutoScroll ? L("Arrêter le défilement automatique") : L("Reprendre le défilement automatique");
        if (_receptionAutoScroll && FrameGrid.Items.Count > 0) FrameGrid.ScrollIntoView(FrameGrid.Items[^1]);
    }

    /// <summary>
    /// A right click selects the row under the pointer first, so the context menu command acts on
    /// that row through SelectedItem.
    /// </summary>
    private void FrameGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var row = ItemsControl.ContainerFromElement(FrameGrid, e.OriginalSource as DependencyObject) as DataGridRow;
        if (row is not null)
        {
            row.IsSelected = true;
            FrameGrid.SelectedItem = row.Item;
        }
    }

    /// <summary>
    /// Only rejected passings, the black rows, can be validated; the engine returns false when it
    /// does not validate the number, and then nothing is refreshed.
    /// </summary>
    private void ValidatePassing_Click(object sender, RoutedEventArgs e)
    {
        if (FrameGrid.SelectedItem is not ReceptionRow row || !row.IsRejected)
        {
            LocalizedDialog.Show(L("Sélectionnez un passage invalidé (ligne noire)."), L("Validation du passage"), _settings.Language, this);
            return;
        }

        if (_engine.ValidatePassing(row.Number))
        {
            SetStatus(L("Passage validé manuellement · classement recalculé"), true);
            Refresh();
        }
    }

    private void RecalculateClassification_Click(object sender, RoutedEventArgs e)
    {
        _engine.RecalculateCurrentSession();
        SetStatus(L("Passages triés · classement recalculé"), true);
        Refresh();
    }

    /// <summary>
    /// Starts a race from the selected planned session, falling back to the form fields when no
    /// session is selected. The order matters: license, then transponder assignment, then the
    /// parameter checks, then decoders. Any failed check shows a dialog and leaves the engine
    /// unchanged.
    /// </summary>
    private async void StartRace_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed()) return;
        // PrepareAssignments saves the form into the session and registers every selected starter
        // with the engine before any parameter is checked.
        if (!PrepareAssignments()) return;
        SaveCurrentSession();
        var finishMode = _selectedSession?.FinishMode ?? SelectedMode();
        var duration = TimeSpan.FromSeconds(_selectedSession?.DurationSeconds ?? (int)ReadDuration().TotalSeconds);
        var targetLaps = _selectedSession?.TargetLaps ?? ReadPositive(TargetLapsBox.Text, 20);
        var extraLaps = _selectedSession?.ExtraLaps ?? ReadPositive(ExtraLapsBox.Text, 1);
        // Durations longer than 24 hours are refused; ReadDuration itself can produce up to
        // 24:59:59.
        if (duration > TimeSpan.FromHours(24)) { LocalizedDialog.Show(L("La durée maximale est de 24 heures."), L("Course"), _settings.Language, this); return; }
        // A zero duration is allowed only for the laps-only finish mode, which does not use the
        // clock.
        if (finishMode != FinishMode.Tours && duration == TimeSpan.Zero)
        { LocalizedDialog.Show(L("Le temps alloué doit être supérieur à zéro."), L("Course"), _settings.Language, this); return; }
        // Mandatory pit stops need pit entry and exit channels in the engine, otherwise the stops
        // could not be timed.
        if ((_selectedSession?.RequiredPitStops ?? 0) > 0 && !_engine.HasPitStopTiming)
        { LocalizedDialog.Show(Localization.T("Configurez une entrée et une sortie des stands avant de demander des arrêts obligatoires.", _settings.Language), Localization.T("Canaux de chronométrage", _settings.Language), _settings.Language, this); return; }
        var sessionName = _selectedSession?.Name ?? SessionName.Text;
        if (!_decoders.IsRunning)
        {
            var errors = (await _decoders.StartAsync(_settings.Stopwatches)).ToList();
            // Start errors are fatal only when no decoder is running afterwards; when some
            // stopwatches started, the rest are shown as a red status and the race starts anyway.
            if (!_decoders.IsRunning)
            {
                LocalizedDialog.Show(LF("Impossible de démarrer les chronomètres : {0}",
                    string.Join(" · ", errors.Select(x => Localization.TranslateRuntime(x, _settings.Language)))),
                    L("Chronomètres"), _settings.Language, this);
                return;
            }
            if (errors.Count > 0) SetStatus(LF("Certains chronomètres ne sont pas disponibles · {0}", string.Join(" · ", errors.Select(x => Localization.TranslateRuntime(x, _settings.Language)))), false);
        }
        // Starter transponders are reduced to digits and padded to six, so "1234" becomes
        // "001234", the same form PrepareAssignments registered.
        var karts = (_selectedSession?.Starters ?? [])
            .Where(x => x.Selected)
            .Select(x => Digits(x.Transponder).PadLeft(6, '0'))
            .ToList();
        // Battery alerts from earlier races are forgotten so each transponder can warn once in
        // this race.
        _batteryAlerts.Clear();
        _engine.StartSession(sessionName, finishMode, duration, targetLaps, extraLaps,
            _selectedSession?.Id,
            _selectedSession?.ClassificationMode ?? SelectedClassificationMode(), karts,
            _selectedSession?.MinimumLapMilliseconds ?? 30000,
            _selectedSession?.RequiredPitStops ?? 0,
            _selectedSession?.MinimumPitStopMilliseconds ?? 0);
        _engine.SetFlag(RaceFlag.Green);
        _autoFinishShown = false;
        // Switches the workflow tabs to index 2 once timing has started.
        WorkflowTabs.SelectedIndex = 2;
        SetStatus(L("Drapeau vert · chronométrage démarré"), true);
        Refresh();
    }

    /// <summary>
    /// One button both starts and stops: with no session it runs the full start path, otherwise it
    /// ends the session without stopping the decoders.
    /// </summary>
    private void StartStopSession_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.CurrentSession == null) { StartRace_Click(sender, e); }
        else { _engine.EndSession(); SetStatus(L("Session arrêtée"), false); Refresh(); }
    }

    /// <summary>
    /// Clears the results of the running session if there is one, otherwise of the selected
    /// session, after a confirmation whose text depends on which case applies.
    /// </summary>
    private void ResetSession_Click(object sender, RoutedEventArgs e)
    {
        var selected = _engine.CurrentSession != null
            ? Sessions.FirstOrDefault(x => x.Id == _engine.CurrentSession.Id)
            : _selectedSession;
        if (selected is null) return;
        var isCurrent = _engine.CurrentSession?.Id == selected.Id;
        if (!LocalizedDialog.Confirm(isCurrent
            ? LF("Effacer tous les tours, le classement et les réceptions de « {0} » ?\n\nLe chronomètre de la session repartira de zéro.", selected.Name)
            : LF("Effacer définitivement tous les résultats de « {0} » ?", selected.Name),
            L("Remise à zéro de la session"), _settings.Language, this))
            return;
        _engine.ResetSession(selected.Id);
        // The alert set and reception marker are reset with the session, so numbering that
        // restarts after the reset is treated as new data.
        _batteryAlerts.Clear();
        _lastDisplayedReception = 0;
        SetStatus(isCurrent ? L("Session remise à zéro · chronomètre redémarré") : L("Résultats de la session effacés"), true);
        Refresh();
    }

    private void StopRace_Click(object sender, RoutedEventArgs e)
    {
        _engine.EndSession(); SetStatus(L("Drapeau rouge · course arrêtée"), false); Refresh();
    }

    /// <summary>
    /// Unlike StopRace_Click, this also stops the decoders.
    /// </summary>
    private async void StopAll_Click(object sender, RoutedEventArgs e)
    {
        _engine.EndSession(); await _decoders.StopAsync(); SetStatus(L("Course et chronomètres arrêtés"), false); Refresh();
    }

    /// <summary>
    /// The flag comes from the sender's Tag, parsed as a RaceFlag name; a sender without a string
    /// Tag or with an unknown name is ignored.
    /// </summary>
    private void Flag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag } || !Enum.TryParse(tag, out RaceFlag flag)) return;
        // Green with no session running starts the race through the same checks as the start
        // button.
        if (flag == RaceFlag.Green && _engine.CurrentSession == null) { StartRace_Click(sender, e); return; }
        // With no session, only the checkered flag is accepted; every other flag asks for a green
        // start first.
        if (_engine.CurrentSession == null && flag != RaceFlag.Checkered)
        {
            LocalizedDialog.Show(L("Démarrez d’abord une session avec le drapeau vert."), L("Drapeaux"), _settings.Language, this);
            return;
        }
        _engine.SetFlag(flag);
        // A manual checkered flag freezes the classification and ends the session at once, without
        // waiting for finishers as the timer path does.
        if (flag == RaceFlag.Checkered)
        {
            _engine.FreezeClassification();
            _engine.EndSession();
        }
        var status = flag switch
        {
            RaceFlag.Checkered => L("Damier · fin de course manuelle"),
            RaceFlag.Red => L("Drapeau rouge · classement figé"),
            _ => LF("Drapeau {0}", L(FlagName(flag)))
        };
        // The status dot turns red for the red and black flags and stays green for every other
        // flag.
        SetStatus(status, flag is not RaceFlag.Red and not RaceFlag.Black);
        Refresh();
    }

    private async void StopDecoder_Click(object sender, RoutedEventArgs e) { await _decoders.StopAsync(); SetStatus(L("Chronomètres arrêtés"), false); }

    /// <summary>
    /// Prints the running session, or the selected one when nothing runs, by writing a PDF with the
    /// classification only into a folder under the local application data and sending it to the
    /// shell print verb.
    /// </summary>
    private void QuickPrint_Click(object sender, RoutedEventArgs e)
    {
        PlannedSession? session = _engine.CurrentSession != null ? Sessions.FirstOrDefault(x => x.Id == _engine.CurrentSession.Id) : _selectedSession;
        if (session == null) return;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELDEVIK", "Timing", "Impressions");
        Directory.CreateDirectory(folder);
        // The file name contains the cleaned session name and the current time to the second, so
        // repeated prints do not overwrite each other.
        var path = Path.Combine(folder, $"Resultats-{SafeName(session.Name)}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
        // Under a red or checkered flag the engine's parameterless standings are used; otherwise
        // the standings are rebuilt for the session and its classification mode.
        var standings = _engine.CurrentFlag is RaceFlag.Red or RaceFlag.Checkered ? _engine.GetStandings() : _engine.GetStandings(session.Id, session.ClassificationMode);
        var laps = _engine.GetLaps(session.Id);
        var layout = GetResultLayout(session, standings, laps);
        ResultPdfExporter.Export(path, _settings.TrackName, session, standings, laps, true, false, false, _settings.Language, layout.sectorNames, layout.showPitStops);
        // When the print verb throws, the PDF is opened normally so the user can print it by hand.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print", WindowStyle = ProcessWindowStyle.Hidden }); SetStatus(L("Classement envoyé à l’imprimante"), true); }
        catch { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); SetStatus(L("PDF créé · choisissez Imprimer dans le lecteur PDF"), true); }
    }

    /// <summary>
    /// Checks the selected starters and registers each transponder with the engine. At least one
    /// starter must be selected, and each transponder must have 1 to 6 digits after removing every
    /// non-digit. Entries handled before a failing one stay registered.
    /// </summary>
    private bool PrepareAssignments()
    {
        SaveCurrentSession();
        var selected = (_selectedSession?.Starters ?? []).Where(x => x.Selected).ToList();
        if (selected.Count == 0)
        {
            LocalizedDialog.Show(L("Sélectionnez au moins un kart dans la liste de départ de cette session."), L("Liste de départ"), _settings.Language, this);
            return false;
        }
        foreach (var entry in selected)
        {
            var transponder = Digits(entry.Transponder);
            if (transponder.Length is < 1 or > 6)
            { LocalizedDialog.Show(LF("Transpondeur invalide pour le kart {0}.", entry.KartNumber), L("Parc"), _settings.Language, this); return false; }
            transponder = transponder.PadLeft(6, '0');
            // The normalized, padded transponder is written back into the start list entry, so the
            // grid shows the value that was registered.
            entry.Transponder = transponder;
            // A blank driver name becomes "Kart " plus the kart number, and a blank category
            // becomes "Location".
            _engine.Assign(transponder, string.IsNullOrWhiteSpace(entry.DriverName) ? "Kart " + entry.KartNumber : entry.DriverName,
                entry.KartNumber, string.IsNullOrWhiteSpace(entry.Category) ? "Location" : entry.Category);
        }
        return true;
    }

    private void AddKart_Click(object sender, RoutedEventArgs e)
    {
        // The new kart is numbered Count + 1, which can repeat an existing number when karts were
        // renumbered; DeduplicateKarts later keeps only one entry per number.
        Park.Add(new KartEntry { KartNumber = (Park.Count + 1).ToString(), Selected = true });
        ParkGrid.ScrollIntoView(Park[^1]);
    }

    /// <summary>
    /// Work is posted to the Dispatcher because CellEditEnding fires before the edited value is
    /// committed to the KartEntry; run later, CaptureCategories sees the new category.
    /// </summary>
    private void ParkGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(() =>
        {
            CaptureCategories();
            _settings.KnownCategories = Categories.OrderBy(x => x).ToList();
            SettingsStore.Save(_settings);
        });

    private void SavePark_Click(object sender, RoutedEventArgs e) { SavePark(); SetStatus(L("Parc enregistré"), true); }

    /// <summary>
    /// Rows with neither a kart number nor a transponder are dropped from the saved park, and start
    /// lists are rebuilt before sessions and categories are written and saved.
    /// </summary>
    private void SavePark()
    {
        CaptureCategories();
        _settings.Park = Park.Where(x => !string.IsNullOrWhiteSpace(x.KartNumber) || !string.IsNullOrWhiteSpace(x.Transponder)).ToList();
        SyncSessionsWithPark();
        _settings.PlannedSessions = Sessions.ToList();
        _settings.KnownCategories = Categories.ToList();
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// Refreshing the grid items is needed for the check boxes to show the new Selected values.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSession == null) return;
        foreach (var starter in _selectedSession.Starters) starter.Selected = true;
        StartListGrid.Items.Refresh();
    }
    /// <summary>
    /// Tag must hold a tab index; a missing or non-numeric tag changes nothing.
    /// </summary>
    private void GoTab_Click(object sender, RoutedEventArgs e)
    { if (sender is FrameworkElement element && int.TryParse(element.Tag?.ToString(), out var index)) WorkflowTabs.SelectedIndex = index; }

    /// <summary>
    /// Ignored until the window has loaded. The duration boxes apply to every mode except laps
    /// only, target laps only to laps mode, and extra laps only to the time-plus-laps mode.
    /// </summary>
    private void FinishMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        SecondsBox.IsEnabled = MinutesBox.IsEnabled = HoursBox.IsEnabled = LapsMode.IsChecked != true;
        TargetLapsBox.IsEnabled = LapsMode.IsChecked == true;
        ExtraLapsBox.IsEnabled = TimeLapsMode.IsChecked == true;
    }

    private async void Stopwatches_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed()) return;
        var window = new StopwatchWindow(_settings.Stopwatches, _decoders) { Owner = this };
        // A confirmed stopwatch dialog saves the settings and restarts every service, since
        // decoders are started from the stopwatch list.
        if (window.ShowDialog() == true) { SettingsStore.Save(_settings); await StartServices(); }
    }
    private void Synchronizations_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed()) return;
        new DecoderSynchronizationWindow(_settings, _decoders) { Owner = this }.ShowDialog();
    }
    private void TimingChannels_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed()) return;
        // New timing channels can change sectors and pit timing, so the session is recalculated
        // and the signature cleared to force the live columns to be rebuilt.
        if (new TimingChannelsWindow(_settings) { Owner = this }.ShowDialog() == true)
        {
            SettingsStore.Save(_settings);
            _engine.RecalculateCurrentSession();
            _liveColumnsSignature = "";
            Refresh();
            SetStatus(L("Canaux de chronométrage enregistrés"), true);
        }
    }

    private void GeneralSettings_Click(object sender, RoutedEventArgs e)
    { if (!EnsureLicensed()) return; if (new TvSettingsWindow(_settings) { Owner = this }.ShowDialog() == true) { SettingsStore.Save(_settings); SetStatus(L("Paramètres TV enregistrés"), true); } }

    private void LiveInternet_Click(object sender, RoutedEventArgs e) { if (!EnsureLicensed()) return; new LiveInternetWindow(_license) { Owner = this }.ShowDialog(); }

    /// <summary>
    /// After the dialog, all services restart, so the broadcast server starts or stops to match
    /// BroadcastEnabled.
    /// </summary>
    private async void BroadcastSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed()) return;
        var window = new BroadcastSettingsWindow(_settings) { Owner = this };
        if (window.ShowDialog() == true)
        {
            await StartServices();
            SetStatus(_settings.BroadcastEnabled ? LF("Diffusion active · port {0}", _settings.BroadcastPort) : L("Diffusion désactivée"), true);
        }
    }

    /// <summary>
    /// Both TV actions use localhost and the configured web port; UpdateUrl shows the network
    /// address instead.
    /// </summary>
    private void OpenTv_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo($"http://localhost:{_settings.WebPort}/tv") { UseShellExecute = true });

    private void CopyTv_Click(object sender, RoutedEventArgs e)
    { Clipboard.SetText($"http://localhost:{_settings.WebPort}/tv"); SetStatus(L("Adresse remote-TV copiée"), true); }
    private void License_Click(object sender, RoutedEventArgs e) => ShowLicenseWindow();

    /// <summary>
    /// The license state may change in the window, so the menu is updated after it closes.
    /// </summary>
    private void ShowLicenseWindow()
    {
        new LicenseWindow(_license) { Owner = this }.ShowDialog();
        UpdateLicenseUi();
    }
    /// <summary>
    /// Marks the stopwatch menu with a lock and a tooltip while the license is locked; the null
    /// check avoids touching the item before it exists.
    /// </summary>
    private void UpdateLicenseUi()
    {
        if (StopwatchesMenuItem == null) return;
        var label = Localization.T("Chronomètres…", _settings.Language);
        StopwatchesMenuItem.Header = _license.IsUnlocked ? label : label + "  🔒";
        StopwatchesMenuItem.ToolTip = _license.IsUnlocked ? null : Localization.T("Connexion requise - cliquez pour vous connecter", _settings.Language);
    }
    /// <summary>
    /// Saves the chosen language, starts the executable again and shuts this instance down;
    /// clicking the current language does nothing.
    /// </summary>
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string code } || string.Equals(_settings.Language, code, StringComparison.OrdinalIgnoreCase)) return;
        _settings.Language = code;
        SettingsStore.Save(_settings);
        var executable = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(executable))
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
        Application.Current.Shutdown();
    }
    /// <summary>
    /// When locked, it offers the license window and returns the state after that window closes, so
    /// a successful sign-in lets the calling action continue.
    /// </summary>
    private bool EnsureLicensed()
    {
        if (_license.IsUnlocked) return true;
        ShowLicenseWindow();
        return _license.IsUnlocked;
    }
    private void TimeControlPage_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("https://timecontrol.example/") { UseShellExecute = true });
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) => await CheckForUpdates(notifyIfCurrent: true);
    /// <summary>
    /// Reports an available update and can open its download. Silence on no update is the startup
    /// default; the menu command asks for a message in that case too.
    /// </summary>
    private async Task CheckForUpdates(bool notifyIfCurrent = false)
    {
        var update = await UpdateService.CheckAsync();
        if (update is null)
        {
            if (notifyIfCurrent) LocalizedDialog.Show(Localization.T("TimeControl 1 est à jour.", _settings.Language), Localization.T("Vérification des mises à jour", _settings.Language), _settings.Language, this);
            return;
        }
        var notes = update.GetNotes(_settings.Language);
        var message = string.Format(Localization.T("Une nouvelle version de TimeControl 1 est disponible : {0}.", _settings.Language), update.Version)
            + (string.IsNullOrWhiteSpace(notes) ? "" : "\n\n" + notes)
            + "\n\n" + Localization.T("Télécharger maintenant ?", _settings.Language);
        // The confirm button reuses the prompt with trailing ASCII, Arabic and full-width question
        // marks removed, so each language needs one translated string.
        var confirmLabel = Localization.T("Télécharger maintenant ?", _settings.Language)
            .TrimEnd('?', '؟', '？').Trim();
        // The download is opened only after confirmation and only when the address is an absolute
        // https URI; any other address is ignored without a message.
        if (LocalizedDialog.Confirm(message, Localization.T("Mise à jour disponible", _settings.Language), _settings.Language, this, confirmLabel)
            && Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }
    /// <summary>
    /// Shows the assembly version as major.minor.build with a fixed credits text.
    /// </summary>
    private void About_Click(object sender, RoutedEventArgs e)
    {
        var version = typeof(MainWindow).Assembly.GetName().Version;
        var text = $"{version?.Major ?? 0}.{version?.Minor ?? 0}.{version?.Build ?? 0}";
        LocalizedDialog.Show("TimeControl 1 · " + text + "\n© PELDEVIK\n\nMYLAPS TranX3 protocol conversion powered by AMMC (AMM Converter) by Jan Novak.\nhttps://www.ammconverter.eu", L("À propos"), _settings.Language, this);
    }
    private void Quit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Defaults for a new session: time finish, best-lap classification, 1800 seconds (30 minutes),
    /// 20 laps, 1 extra lap and a 30000 ms minimum lap, with every park kart selected.
    /// </summary>
    private PlannedSession CreateSession(string name, DateTime scheduled) => new()
    {
        Name = name,
        ScheduledAt = scheduled,
        Starters = Park.Select(x => new KartEntry { KartNumber = x.KartNumber, Transponder = x.Transponder, Category = x.Category, DriverName = x.DriverName, Selected = true }).ToList(),
        FinishMode = FinishMode.Temps,
        ClassificationMode = ClassificationMode.BestLap,
        DurationSeconds = 1800,
        TargetLaps = 20,
        ExtraLaps = 1,
        MinimumLapMilliseconds = 30_000
    };
    /// <summary>
    /// The form is saved into the old session first; the new one is scheduled 12 minutes after the
    /// last session in the list, or after now when the list is empty.
    /// </summary>
    private void NewPlannedSession_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrentSession();
        var session = CreateSession(LF("Session {0}", Sessions.Count + 1), (Sessions.LastOrDefault()?.ScheduledAt ?? DateTime.Now).AddMinutes(12));
        Sessions.Add(session); SessionSelector.SelectedItem = session; RefreshSessionQueue();
    }
    /// <summary>
    /// Copies the selected session with its settings and start list; starters are new KartEntry
    /// objects, so editing the copy leaves the original unchanged.
    /// </summary>
    private void DuplicatePlannedSession_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSession == null) return;
        SaveCurrentSession();
        var copy = new PlannedSession
        {
            Name = _selectedSession.Name + " - " + L("Copie"), ScheduledAt = _selectedSession.ScheduledAt.AddMinutes(12),
            Starters = _selectedSession.Starters.Select(x => new KartEntry { KartNumber = x.KartNumber, Transponder = x.Transponder, Category = x.Category, DriverName = x.DriverName, Selected = x.Selected }).ToList(),
            FinishMode = _selectedSession.FinishMode, ClassificationMode = _selectedSession.ClassificationMode, DurationSeconds = _selectedSession.DurationSeconds,
            TargetLaps = _selectedSession.TargetLaps, ExtraLaps = _selectedSession.ExtraLaps,
            MinimumLapMilliseconds = _selectedSession.MinimumLapMilliseconds, RequiredPitStops = _selectedSession.RequiredPitStops, MinimumPitStopMilliseconds = _selectedSession.MinimumPitStopMilliseconds
        };
        Sessions.Add(copy);
        SessionSelector.SelectedItem = copy;
        ResultsSessionSelector.Items.Refresh();
        RefreshSessionQueue();
    }
    /// <summary>
    /// At least one session always remains; after a delete the previous session in the list is
    /// selected, or the first one.
    /// </summary>
    private void DeletePlannedSession_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSession == null || Sessions.Count == 1) return;
        var i = Sessions.IndexOf(_selectedSession); Sessions.Remove(_selectedSession); SessionSelector.SelectedIndex = Math.Max(0, i - 1); RefreshSessionQueue();
    }
    private void SaveSession_Click(object sender, RoutedEventArgs e) { SaveCurrentSession(); SavePark(); RefreshSessionQueue(); SetStatus(L("Session préparée et enregistrée"), true); }
    /// <summary>
    /// The form is saved into the previously selected session before _selectedSession moves on, so
    /// switching never loses edits; the early return skips only an empty selection before load.
    /// </summary>
    private void SessionSelector_Changed(object sender, SelectionChangedEventArgs e)
    { if (!IsLoaded && SessionSelector.SelectedItem == null) return; SaveCurrentSession(); _selectedSession = SessionSelector.SelectedItem as PlannedSession; LoadCurrentSession(); }
    /// <summary>
    /// Tiles carry only the session Id, which is used to select the matching session in the main
    /// selector.
    /// </summary>
    private void SessionQueue_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (SessionQueue.SelectedItem is SessionTile tile)
        {
            var session = Sessions.FirstOrDefault(x => x.Id == tile.Id);
            if (session != null)
            {
                SessionSelector.SelectedItem = session;
                SessionName.Text = session.Name;
            }
        }
    }
    /// <summary>
    /// Copies the form into the selected session. A blank name keeps the old one, a time of day
    /// replaces only the time on the same date, the duration is capped at 86400 seconds, and
    /// unreadable numbers fall back to their defaults.
    /// </summary>
    private void SaveCurrentSession()
    {
        if (_selectedSession == null) return;
        if (!string.IsNullOrWhiteSpace(SessionName.Text)) _selectedSession.Name = SessionName.Text.Trim();
        if (TimeSpan.TryParse(ScheduledTimeBox.Text, out var time)) _selectedSession.ScheduledAt = _selectedSession.ScheduledAt.Date.Add(time);
        _selectedSession.FinishMode = SelectedMode();
        _selectedSession.ClassificationMode = SelectedClassificationMode();
        _selectedSession.DurationSeconds = (int)Math.Min(TimeSpan.FromHours(24).TotalSeconds, ReadDuration().TotalSeconds);
        _selectedSession.TargetLaps = ReadPositive(TargetLapsBox.Text, 20);
        _selectedSession.ExtraLaps = ReadPositive(ExtraLapsBox.Text, 1);
        _selectedSession.MinimumLapMilliseconds = ParseMinimumLap(MinimumLapTimeBox.Text);
        _selectedSession.RequiredPitStops = ReadNonNegative(RequiredPitStopsBox.Text);
        _selectedSession.MinimumPitStopMilliseconds = ParseDurationMilliseconds(MinimumPitStopTimeBox.Text, 0);
        // The two minimum-time boxes are rewritten in canonical form, so "1:30" is shown back as
        // "01:30.000".
        MinimumLapTimeBox.Text = FormatMinimumLap(_selectedSession.MinimumLapMilliseconds);
        MinimumPitStopTimeBox.Text = FormatMinimumLap(_selectedSession.MinimumPitStopMilliseconds);
        // The settings list is replaced with the working collection but not saved here; saving is
        // done by SavePark or the callers.
        _settings.PlannedSessions = Sessions.ToList();
    }
    /// <summary>
    /// Fills the form from the selected session; radio buttons are set for every mode, so exactly
    /// one matches.
    /// </summary>
    private void LoadCurrentSession()
    {
        if (_selectedSession == null) return;
        SessionName.Text = _selectedSession.Name;
        ScheduledTimeBox.Text = _selectedSession.ScheduledAt.ToString("HH:mm");
        StartListGrid.ItemsSource = _selectedSession.Starters;
        BestLapClassification.IsChecked = _selectedSession.ClassificationMode == ClassificationMode.BestLap;
        RaceLapsClassification.IsChecked = _selectedSession.ClassificationMode == ClassificationMode.RaceLaps;
        LapsMode.IsChecked = _selectedSession.FinishMode == FinishMode.Tours;
        TimeMode.IsChecked = _selectedSession.FinishMode == FinishMode.Temps;
        TimeLapsMode.IsChecked = _selectedSession.FinishMode == FinishMode.TempsPlusTours;
        var duration = TimeSpan.FromSeconds(_selectedSession.DurationSeconds);
        // Hours come from TotalHours, so a 24-hour session shows 24 instead of wrapping to 0.
        HoursBox.Text = ((int)duration.TotalHours).ToString();
        MinutesBox.Text = duration.Minutes.ToString();
        SecondsBox.Text = duration.Seconds.ToString();
        TargetLapsBox.Text = _selectedSession.TargetLaps.ToString();
        ExtraLapsBox.Text = _selectedSession.ExtraLaps.ToString();
        // A session saved with a zero or negative minimum lap is repaired to 30000 ms when it is
        // loaded.
        if (_selectedSession.MinimumLapMilliseconds <= 0) _selectedSession.MinimumLapMilliseconds = 30_000;
        MinimumLapTimeBox.Text = FormatMinimumLap(_selectedSession.MinimumLapMilliseconds);
        RequiredPitStopsBox.Text = Math.Max(0, _selectedSession.RequiredPitStops).ToString();
        MinimumPitStopTimeBox.Text = FormatMinimumLap(Math.Max(0, _selectedSession.MinimumPitStopMilliseconds));
        RefreshSessionQueue();
    }
    /// <summary>
    /// Rebuilds the queue tiles sorted by scheduled time, each with the count of selected starters;
    /// the null check covers calls made before the control exists.
    /// </summary>
    private void RefreshSessionQueue()
    {
        if (SessionQueue == null) return;
        SessionQueue.ItemsSource = Sessions.OrderBy(x => x.ScheduledAt)
            .Select(x => new SessionTile(x.Id, x.Name, x.ScheduledAt.ToString("HH:mm"), $"{x.Starters.Count(s => s.Selected)} {Localization.T("participants", _settings.Language)}"))
            .ToList();
    }
    /// <summary>
    /// Rebuilds every session's start list from the park, in park order and matched
    /// case-insensitively on kart number. A known kart keeps its driver and selection but takes
    /// transponder and category from the park; a new kart is selected with the park's driver; karts
    /// missing from the park are dropped.
    /// </summary>
    private void SyncSessionsWithPark()
    {
        var park = DeduplicateKarts(Park);
        foreach (var session in Sessions)
        {
            var existing = DeduplicateKarts(session.Starters).ToDictionary(x => x.KartNumber, StringComparer.OrdinalIgnoreCase);
            session.Starters = park.Select(k => existing.TryGetValue(k.KartNumber, out var old)
                ? new KartEntry { KartNumber = k.KartNumber, Transponder = k.Transponder, Category = k.Category, DriverName = old.DriverName, Selected = old.Selected }
                : new KartEntry { KartNumber = k.KartNumber, Transponder = k.Transponder, Category = k.Category, DriverName = k.DriverName, Selected = true }).ToList();
        }
        // The start list grid is bound again because each session now holds new lists.
        if (_selectedSession != null) StartListGrid.ItemsSource = _selectedSession.Starters;
    }

    /// <summary>
    /// Keeps one entry per kart number, trimmed and compared case-insensitively, after dropping
    /// blank numbers. Within a group the most complete entry wins: transponder 4, category 2,
    /// driver 1, then the earliest. For "7" with only a driver (score 1) and " 7" with a
    /// transponder (score 4), the second is kept as "7". Results keep the original order and are
    /// new KartEntry objects.
    /// </summary>
    private static List<KartEntry> DeduplicateKarts(IEnumerable<KartEntry>? entries)
        => entries is null ? []
        : entries
            .Where(x => !string.IsNullOrWhiteSpace(x.KartNumber))
            .Select((entry, index) => new { Entry = entry, Index = index, KartNumber = entry.KartNumber.Trim() })
            .GroupBy(x => x.KartNumber, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(x => (!string.IsNullOrWhiteSpace(x.Entry.Transponder) ? 4 : 0)
                    + (!string.IsNullOrWhiteSpace(x.Entry.Category) ? 2 : 0)
                    + (!string.IsNullOrWhiteSpace(x.Entry.DriverName) ? 1 : 0))
                .ThenBy(x => x.Index)
                .First())
            .OrderBy(x => x.Index)
            .Select(x => new KartEntry
            {
                KartNumber = x.KartNumber,
                Transponder = x.Entry.Transponder,
                Category = x.Entry.Category,
                DriverName = x.Entry.DriverName,
                Selected = x.Entry.Selected
            })
            .ToList();
    /// <summary>
    /// Builds a position chart with one column for the start and one per lap. The start column
    /// keeps the selected starters in list order; for lap n, karts are ordered by laps completed up
    /// to n, then by lower total time over those laps. For example after lap 2, a kart with 2 laps
    /// in 61000 ms is ahead of one with 2 laps in 62000 ms, and both are ahead of a kart with 1
    /// lap.
    /// </summary>
    private void RefreshLapChart()
    {
        var session = _engine.CurrentSession != null ? Sessions.FirstOrDefault(x => x.Id == _engine.CurrentSession.Id) : _selectedSession;
        var laps = session == null ? [] : _engine.GetLaps(session.Id).ToList();
        var maxLap = laps.Count == 0 ? 0 : laps.Max(x => x.LapNumber);
        LapChartGrid.Columns.Clear();
        LapChartGrid.Columns.Add(new DataGridTextColumn { Header = Localization.T("Pos", _settings.Language), Binding = new System.Windows.Data.Binding("Position"), Width = 55 });
        for (var lap = 0; lap <= maxLap; lap++)
        {
            // Each lap column binds to the Cells dictionary entry whose integer key is the lap
            // number.
            LapChartGrid.Columns.Add(new DataGridTextColumn { Header = lap == 0 ? Localization.T("Départ", _settings.Language) : $"{Localization.T("Tour", _settings.Language)} {lap}", Binding = new System.Windows.Data.Binding($"Cells[{lap}]"), Width = 95 });
        }
        var starters = (session?.Starters.Where(x => x.Selected) ?? []).ToList();
        var orders = new Dictionary<int, List<string>> { [0] = starters.Select(x => x.KartNumber).ToList() };
        for (var lap = 1; lap <= maxLap; lap++)
            orders[lap] = starters.OrderByDescending(s => laps.Count(x => x.Kart == s.KartNumber && x.LapNumber <= lap))
                .ThenBy(s => laps.Where(x => x.Kart == s.KartNumber && x.LapNumber <= lap).Sum(x => x.LapMilliseconds))
                .Select(x => x.KartNumber).ToList();
        LapChartGrid.ItemsSource = Enumerable.Range(0, starters.Count).Select(i => new LapChartRow
        {
            Position = i + 1,
            Cells = orders.ToDictionary(x => x.Key, x => i < x.Value.Count ? x.Value[i] : "")
        }).ToList();
    }

    /// <summary>
    /// Row model for the lap chart, with one cell per lap key, 0 being the start.
    /// </summary>
    private sealed class LapChartRow
    {
        public int Position { get; set; }
        public Dictionary<int, string> Cells { get; set; } = [];
    }

    private void ResultsSession_Changed(object sender, SelectionChangedEventArgs e) => RefreshResults();
    private void LocalizedGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Headers generated from property names are translated with the current language.
        if (e.Column.Header is string header) e.Column.Header = L(header);
    }

    /// <summary>
    /// Shows the standings and lap list of the session chosen on the results tab, always computed
    /// for that session and its own classification mode.
    /// </summary>
    private void RefreshResults()
    {
        if (ResultsSessionSelector?.SelectedItem is not PlannedSession session) return;
        var standings = _engine.GetStandings(session.Id, session.ClassificationMode);
        var laps = _engine.GetLaps(session.Id);
        var layout = GetResultLayout(session, standings, laps);
        ConfigureResultsColumns(layout.sectorNames, layout.showPitStops);
        ResultsStandingsGrid.ItemsSource = standings.Select(x => new ResultsStandingRow(x.Position, x.Kart, x.Class, x.Driver, x.Laps,
            (x.SectorMilliseconds ?? new Dictionary<string, long>()).ToDictionary(kv => kv.Key, kv => FormatOptional(kv.Value), StringComparer.OrdinalIgnoreCase),
            FormatOptional(x.LastLapMilliseconds), FormatOptional(x.BestLapMilliseconds), FormatGap(x.GapMilliseconds, x.Position == 1),
            session.RequiredPitStops > 0 ? $"{x.PitStops}/{session.RequiredPitStops}" : x.PitStops.ToString(), FormatOptional(x.PitTimeMilliseconds)))
            .ToList();
        ResultsLapsGrid.ItemsSource = laps.Select(x => new ResultsLapRow(x.LapNumber, x.Kart, x.Driver,
            (x.SectorMilliseconds ?? new Dictionary<string, long>()).ToDictionary(kv => kv.Key, kv => FormatOptional(kv.Value), StringComparer.OrdinalIgnoreCase), FormatOptional(x.LapMilliseconds))).ToList();
        // Translation is posted to the Dispatcher so it runs after the rebuilt grids have taken
        // their new columns and rows.
        Dispatcher.BeginInvoke(() =>
        {
            Localization.ApplyColumns(ResultsStandingsGrid, _settings.Language);
            Localization.ApplyColumns(ResultsLapsGrid, _settings.Language);
            Localization.Apply(this, _settings.Language);
        });
    }

    /// <summary>
    /// Rebuilds both results grids on every call, without a signature check, with sector columns
    /// inserted in the same place as in the live grid.
    /// </summary>
    private void ConfigureResultsColumns(IReadOnlyList<string> sectorNames, bool showPitStops)
    {
        ResultsStandingsGrid.AutoGenerateColumns = false;
        ResultsStandingsGrid.Columns.Clear();
        AddTextColumn(ResultsStandingsGrid, Localization.T("Pos", _settings.Language), "Position", 0.48, 45, centered: true);
        AddTextColumn(ResultsStandingsGrid, Localization.T("Kart", _settings.Language), "Kart", 0.65, 60, centered: true);
        AddTextColumn(ResultsStandingsGrid, Localization.T("Catégorie", _settings.Language), "Category", 0.9, 80);
        AddTextColumn(ResultsStandingsGrid, Localization.T("Pilote", _settings.Language), "Driver", 1.55, 110);
        AddTextColumn(ResultsStandingsGrid, Localization.T("Tours", _settings.Language), "Laps", 0.58, 52, centered: true);
        foreach (var sector in sectorNames) AddSectorColumn(ResultsStandingsGrid, sector, 0.82, 72);
        AddTextColumn(ResultsStandingsGrid, Localization.T("Dernier tour", _settings.Language), "LastLap", 1, 90, centered: true);
        AddTextColumn(ResultsStandingsGrid, Localization.T("Meilleur tour", _settings.Language), "BestLap", 1, 90, centered: true);
        AddTextColumn(ResultsStandingsGrid, Localization.T("Écart", _settings.Language), "Gap", .85, 75, centered: true);
        if (showPitStops)
        {
            AddTextColumn(ResultsStandingsGrid, Localization.T("Arrêts", _settings.Language), "PitStops", .62, 52, centered: true);
            AddTextColumn(ResultsStandingsGrid, Localization.T("Temps stands", _settings.Language), "PitTime", 1, 90, centered: true);
        }

        ResultsLapsGrid.AutoGenerateColumns = false;
        ResultsLapsGrid.Columns.Clear();
        AddTextColumn(ResultsLapsGrid, Localization.T("Tour", _settings.Language), "Lap", .55, 50, centered: true);
        AddTextColumn(ResultsLapsGrid, Localization.T("Kart", _settings.Language), "Kart", .7, 60, centered: true);
        AddTextColumn(ResultsLapsGrid, Localization.T("Pilote", _settings.Language), "Driver", 1.65, 120);
        foreach (var sector in sectorNames) AddSectorColumn(ResultsLapsGrid, sector, 0.9, 76);
        AddTextColumn(ResultsLapsGrid, Localization.T("Temps", _settings.Language), "LapTime", 1, 92, centered: true);
    }

    /// <summary>
    /// Sector columns are the union of the engine's current sector names and every sector key in
    /// the standings and laps, blank names removed and duplicates dropped case-insensitively,
    /// keeping the first spelling. Pit columns appear when stops are required, pit timing exists,
    /// or any standing has pit data.
    /// </summary>
    private (IReadOnlyList<string> sectorNames, bool showPitStops) GetResultLayout(PlannedSession session, IReadOnlyList<Standing> standings, IReadOnlyList<LapRecord> laps)
    {
        var sectorNames = _engine.Snapshot().SectorNames
            .Concat(standings.SelectMany(x => x.SectorMilliseconds?.Keys ?? Array.Empty<string>()))
            .Concat(laps.SelectMany(x => x.SectorMilliseconds?.Keys ?? Array.Empty<string>()))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var showPitStops = session.RequiredPitStops > 0 || _engine.HasPitStopTiming || standings.Any(x => x.PitStops > 0 || x.PitTimeMilliseconds > 0);
        return (sectorNames, showPitStops);
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (ResultsSessionSelector.SelectedItem is not PlannedSession session) return;
        // A PDF needs at least one of its two main parts, the classification or the lap-by-lap
        // list.
        if (ResultsClassificationBox.IsChecked != true && ResultsLapsBox.IsChecked != true)
        {
            LocalizedDialog.Show(L("Sélectionnez au moins Classement ou Tour par tour."), "PDF", _settings.Language, this);
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = L("Document PDF (*.pdf)|*.pdf"),
            FileName = L("Résultats") + "-" + SafeName(session.Name) + ".pdf"
        };
        if (dialog.ShowDialog() != true) return;
        var standings = _engine.GetStandings(session.Id, session.ClassificationMode);
        var laps = _engine.GetLaps(session.Id);
        var layout = GetResultLayout(session, standings, laps);
        ResultPdfExporter.Export(dialog.FileName, _settings.TrackName, session, standings, laps,
            ResultsClassificationBox.IsChecked == true, ResultsLapsBox.IsChecked == true,
            ResultsByCategoryBox.IsChecked == true, _settings.Language, layout.sectorNames, layout.showPitStops);
        SetStatus(LF("PDF créé : {0}", dialog.FileName), true);
        // The new PDF is opened with its default application once it is written.
        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '-', so "A/B" becomes "A-B".
    /// </summary>
    private static string SafeName(string value) => string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));

    /// <summary>
    /// Adds each trimmed park category not yet in Categories, compared with the current culture and
    /// ignoring case.
    /// </summary>
    private void CaptureCategories()
    {
        foreach (var category in Park.Select(x => x.Category).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase))
            if (!Categories.Any(x => string.Equals(x, category, StringComparison.CurrentCultureIgnoreCase))) Categories.Add(category);
    }

    /// <summary>
    /// The laps radio wins, then time plus laps; anything else, including no selection, counts as
    /// time.
    /// </summary>
    private FinishMode SelectedMode() => LapsMode.IsChecked == true ? FinishMode.Tours : TimeLapsMode.IsChecked == true ? FinishMode.TempsPlusTours : FinishMode.Temps;
    private ClassificationMode SelectedClassificationMode() => RaceLapsClassification.IsChecked == true ? ClassificationMode.RaceLaps : ClassificationMode.BestLap;
    /// <summary>
    /// Clamps hours to 0–24 and minutes and seconds to 0–59, so "90" minutes counts as 59; the sum
    /// can reach 24:59:59.
    /// </summary>
    private TimeSpan ReadDuration()
    {
        var hours = Math.Clamp(ReadNonNegative(HoursBox.Text), 0, 24);
        var minutes = Math.Clamp(ReadNonNegative(MinutesBox.Text), 0, 59);
        var seconds = Math.Clamp(ReadNonNegative(SecondsBox.Text), 0, 59);
        return TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
    }
    /// <summary>
    /// Unreadable text gives 0 and negative numbers become 0.
    /// </summary>
    private static int ReadNonNegative(string text) => int.TryParse(text, out var value) ? Math.Max(0, value) : 0;
    /// <summary>
    /// Zero, negative or unreadable text returns the fallback.
    /// </summary>
    private static int ReadPositive(string text, int fallback) => int.TryParse(text, out var value) && value > 0 ? value : fallback;
    private static int ParseMinimumLap(string text) => ParseDurationMilliseconds(text, 30_000);
    private static int ParseDurationMilliseconds(string text, int fallback)
    {
        // The strict mm:ss.fff form is tried first, for example "01:23.456" gives 83456 ms, then
        // m:ss without a fraction, where "1:30" gives 90000 ms.
        // Otherwise general invariant TimeSpan parsing is used, where "0:1:30" gives 90000.
        // Unparseable text returns the fallback, and negative durations are clamped to 0.
        if (!TimeSpan.TryParseExact(text.Trim(), [@"mm\:ss\.fff", @"m\:ss"], System.Globalization.CultureInfo.InvariantCulture, out var value)
            && !TimeSpan.TryParse(text.Trim(), System.Globalization.CultureInfo.InvariantCulture, out value)) return fallback;
        return Math.Max(0, (int)value.TotalMilliseconds);
    }
    /// <summary>
    /// Zero-padded minutes, for example 83456 ms becomes "01:23.456" and 30000 becomes "00:30.000";
    /// from one hour on, hours lead, so 4500000 becomes "1:15:00.000".
    /// ParseDurationMilliseconds reads this format back.
    /// </summary>
    private static string FormatMinimumLap(int milliseconds) => milliseconds >= 3_600_000
        ? $"{milliseconds / 3_600_000}:{milliseconds / 60000 % 60:00}:{milliseconds / 1000 % 60:00}.{milliseconds % 1000:000}"
        : $"{milliseconds / 60000:00}:{milliseconds / 1000 % 60:00}.{milliseconds % 1000:000}";
    /// <summary>
    /// Keeps only digit characters, so "A-12 3" becomes "123".
    /// </summary>
    private static string Digits(string text) => new(text.Where(char.IsDigit).ToArray());
    /// <summary>
    /// Minutes are not wrapped into hours: 83456 ms gives "1:23.456" and 3725000 ms gives
    /// "62:05.000".
    /// </summary>
    private static string Format(long ms) => $"{ms / 60000}:{ms / 1000 % 60:00}.{ms % 1000:000}";
    /// <summary>
    /// Zero or negative times are shown as a dash, treating them as not yet measured.
    /// </summary>
    private static string FormatOptional(long ms) => ms <= 0 ? "—" : Format(ms);
    /// <summary>
    /// The leader shows a dash; gaps under one second show as "+0.250", negative values as
    /// "+0.000", and longer ones through Format, so 1500 gives "+0:01.500".
    /// </summary>
    private static string FormatGap(long ms, bool leader) => leader ? "—" : ms < 1000 ? $"+0.{Math.Max(0, ms):000}" : "+" + Format(ms);
    /// <summary>
    /// Shows the first value present, in this order: lap time, sector time, pit stop duration; with
    /// none it shows "-".
    /// </summary>
    private static string FormatReceptionTime(ReceptionRecord record)
        => record.LapMilliseconds.HasValue ? Format(record.LapMilliseconds.Value)
            : record.SectorMilliseconds.HasValue ? Format(record.SectorMilliseconds.Value)
            : record.PitStopDurationMilliseconds.HasValue ? Format(record.PitStopDurationMilliseconds.Value) : "-";
    /// <summary>
    /// Removes the seven-character prefix tested here, case-insensitively, and keeps the rest of
    /// the channel name; other channels are shown as they are.
    /// </summary>
    private static string DisplayChannel(string channel) => channel.StartsWith("MCI330-", StringComparison.OrdinalIgnoreCase) ? channel[7..] : channel;
    /// <summary>
    /// Levels 0 to 3 map to battery ranges; any other value is shown as its number.
    /// </summary>
    private static string FormatBattery(int value) => value switch { 0 => "75–100 %", 1 => "50–75 %", 2 => "25–50 %", 3 => "< 25 %", _ => value.ToString() };
    /// <summary>
    /// Every value without its own case, including Checkered, gets the checkered name.
    /// </summary>
    private static string FlagName(RaceFlag flag) => flag switch { RaceFlag.Green => "vert", RaceFlag.Yellow => "jaune", RaceFlag.Red => "rouge", RaceFlag.Blue => "bleu", RaceFlag.White => "blanc", RaceFlag.Black => "noir", RaceFlag.BlackOrange => "noir/orange", _ => "à damier" };
    /// <summary>
    /// A new brush is built on each call, which happens for each reception row at each Refresh.
    /// </summary>
    private static System.Windows.Media.Brush FlagBackground(RaceFlag flag) => flag switch
    {
        RaceFlag.Green => new SolidColorBrush(Color.FromRgb(0xB8, 0xE8, 0xBE)),
        RaceFlag.Yellow => new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0x5C)),
        RaceFlag.Red => new SolidColorBrush(Color.FromRgb(0xEF, 0x5C, 0x5C)),
        RaceFlag.Blue => new SolidColorBrush(Color.FromRgb(0xB9, 0xD8, 0xFF)),
        RaceFlag.Black => new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x2D)),
        RaceFlag.BlackOrange => new SolidColorBrush(Color.FromRgb(0xFF, 0xB5, 0x5B)),
        RaceFlag.Checkered => new SolidColorBrush(Color.FromRgb(0xCD, 0xCD, 0xCD)),
        _ => Brushes.White
    };
    /// <summary>
    /// Only the black flag background is dark, so only it gets white text.
    /// </summary>
    private static System.Windows.Media.Brush FlagForeground(RaceFlag flag) => flag == RaceFlag.Black ? Brushes.White : Brushes.Black;
    /// <summary>
    /// Every status passes through TranslateRuntime, so callers can give raw runtime messages; the
    /// dot is green when ok is true and red otherwise.
    /// </summary>
    private void SetStatus(string text, bool ok) { BottomStatus.Text = Localization.TranslateRuntime(text, _settings.Language); StatusDot.Fill = new SolidColorBrush(ok ? Color.FromRgb(53, 168, 83) : Color.FromRgb(220, 65, 55)); }
    /// <summary>
    /// Shows the TV address with the first non-loopback IPv4 address of this machine, or localhost
    /// when there is none.
    /// </summary>
    private void UpdateUrl() { var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(x))?.ToString() ?? "localhost"; Urls.Text = $"TV : http://{ip}:{_settings.WebPort}/tv"; }
    /// <summary>
    /// Saved widths are matched by index, so they apply only when their count equals the current
    /// column count; values under 35 are skipped and the column keeps its star width.
    /// </summary>
    private void ApplyLiveColumnWidths()
    {
        if (_settings.LiveColumnWidths.Count != LiveGrid.Columns.Count) return;
        for (var i = 0; i < LiveGrid.Columns.Count; i++) if (_settings.LiveColumnWidths[i] >= 35) LiveGrid.Columns[i].Width = new DataGridLength(_settings.LiveColumnWidths[i]);
    }
    /// <summary>
    /// Records the actual pixel width of each live column, at least 35, in column order.
    /// </summary>
    private void CaptureLiveColumnWidths() => _settings.LiveColumnWidths = LiveGrid.Columns.Select(x => Math.Max(35, x.ActualWidth)).ToList();

    /// <summary>
    /// The timer stops first so no tick runs during shutdown, and widths are captured before
    /// SavePark because SavePark is what writes them to disk.
    /// </summary>
    private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    { _timer.Stop(); CaptureLiveColumnWidths(); SavePark(); await StopServices(); _audioBeeper.Dispose(); }
    /// <summary>
    /// Property names must match the binding paths set in ConfigureLiveColumns; SectorValues feeds
    /// the sector columns through SectorValueConverter.
    /// </summary>
    private sealed record StandingRow(int Position, string Kart, string Category, string Driver, int Laps,
        IReadOnlyDictionary<string, string> SectorValues, string LastLap, string BestLap, string Gap,
        string PitStops, string PitTime);

    /// <summary>
    /// Property names must match the binding paths set in ConfigureResultsColumns for the standings
    /// grid.
    /// </summary>
    private sealed record ResultsStandingRow(int Position, string Kart, string Category, string Driver, int Laps,
        IReadOnlyDictionary<string, string> SectorValues, string LastLap, string BestLap, string Gap,
        string PitStops, string PitTime);

    /// <summary>
    /// Lap and LapTime are the paths bound by the results lap grid; the other names match the
    /// shared column paths.
    /// </summary>
    private sealed record ResultsLapRow(int Lap, string Kart, string Driver,
        IReadOnlyDictionary<string, string> SectorValues, string LapTime);

    /// <summary>
    /// Picks one sector's formatted time from a row's SectorValues map, with the sector name as the
    /// converter parameter; the binding is one-way, so ConvertBack changes nothing.
    /// </summary>
    private sealed class SectorValueConverter : System.Windows.Data.IValueConverter
    {
        public static SectorValueConverter Instance { get; } = new();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The key is compared ignoring case; a missing sector, a blank key, or a value that is
            // not a string map all give a dash.
            if (value is IReadOnlyDictionary<string, string> values && parameter is string name)
            {
                var match = values.FirstOrDefault(x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(match.Key)) return match.Value;
            }
            return "—";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>
    /// One line of the reception list; Number links it back to the engine for validation, and
    /// IsRejected marks the rows that may be validated.
    /// </summary>
    private sealed record ReceptionRow(long Number, string Time, string Channel, string Identity, string LapTime,
        int Power, string Battery, bool BatteryAlert, string Transponder,
        System.Windows.Media.Brush RowBackground, System.Windows.Media.Brush RowForeground, bool IsRejected);

    /// <summary>
    /// Queue tile; Id is used to find the matching PlannedSession when a tile is selected.
    /// </summary>
    private sealed record SessionTile(Guid Id, string Name, string ScheduleText, string StarterText);

}
