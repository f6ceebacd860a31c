/*
 * Shows, for each enabled MyWER stopwatch, how far the decoder clock is from the PC clock, and
 * synchronises the selected decoders. A one-second timer runs PollAsync, which asks each connected
 * decoder for its clock. Replies are marshalled to the UI thread into OnClockReceived, which
 * measures the offset against the midpoint of request and reply. Synchronize_Click sets all
 * selected clocks at one common instant, resets the decoders and waits for them to reconnect. It
 * then requests a manual test passing from each and compares their timestamps. Handlers attached
 * in SubscribeConnections are stored so Window_Closing can detach them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Peldevik.Timing;

public partial class DecoderSynchronizationWindow : Window
{
    public ObservableCollection<DecoderSynchronizationRow> Rows { get; } = new();

    private readonly AppSettings _settings;
    private readonly DecoderManager _manager;
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Each entry keeps the exact delegate so it can be removed on close. The key also lets
    /// SubscribeConnections skip stopwatches it has already handled.
    /// </summary>
    private readonly Dictionary<int, (DecoderConnection Connection, Action<byte, DateTime, DateTimeOffset> Handler)> _subscriptions = new();
    private readonly Dictionary<int, (DecoderConnection Connection, Action<Passing, DateTimeOffset> Handler)> _manualSubscriptions = new();
    /// <summary>
    /// One pending waiter per stopwatch, used only while Synchronize_Click waits for the
    /// manual-test passing. Concurrent, as the passing is looked up on the receive thread.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource<(Passing Passing, DateTimeOffset ReceivedAt)>> _manualWaiters = new();
    /// <summary>
    /// Send time of the latest clock request per stopwatch, used by OnClockReceived as the start of
    /// the round trip.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> _requestStarted = new();
    /// <summary>
    /// Stops a tick, Loaded or Refresh from starting a poll while another is still awaiting its
    /// requests.
    /// </summary>
    private bool _polling;

    public DecoderSynchronizationWindow(AppSettings settings, DecoderManager manager)
    {
        InitializeComponent();
        _settings = settings;
        _manager = manager;
        DataContext = this;
        BuildRows();
        SubscribeConnections();
        Localization.Apply(this, _settings.Language);
        Localization.ApplyColumns(DecoderGrid, _settings.Language);

        _pollTimer.Tick += PollTimer_Tick;
        _pollTimer.Start();
        // The first poll runs on load instead of waiting a full timer interval.
        Loaded += async (_, _) => await PollAsync();
    }

    private void BuildRows()
    {
        Rows.Clear();
        // Only enabled MyWER serial or TCP stopwatches get a row; other decoder kinds cannot be
        // synchronised here.
        foreach (var stopwatch in _settings.Stopwatches.Where(x => x.Enabled &&
            x.Connection is ConnectionKind.MyWerSerial or ConnectionKind.MyWerTcp).OrderBy(x => x.Number))
        {
            // A row starts selected only if a connection exists for its stopwatch and reports
            // IsMyWer.
            var connected = _manager.Connections.TryGetValue(stopwatch.Number, out var connection) &&
                connection.IsMyWer;
            Rows.Add(new DecoderSynchronizationRow
            {
                StopwatchNumber = stopwatch.Number,
                Name = Localization.F("Chronomètre {0}", _settings.Language, stopwatch.Number),
                Endpoint = stopwatch.Connection == ConnectionKind.MyWerSerial
                    ? $"MyWER · {stopwatch.SerialPort}"
                    : $"MyWER · {stopwatch.IpAddress}:{stopwatch.RemotePort}",
                Status = Localization.T(connected ? "En attente de l’horloge" : "Déconnecté", _settings.Language),
                StatusBrush = connected ? Brushes.Goldenrod : Brushes.IndianRed,
                IsSelected = connected
            });
        }

        if (Rows.Count == 0)
        {
            SummaryText.Text = Localization.T("Aucun décodeur MyWER actif. Activez-le d’abord dans Paramètres > Chronomètres.", _settings.Language);
            return;
        }

        UpdateSummary();
    }

    private void SubscribeConnections()
    {
        // This runs again on every poll so MyWER connections that appear later are picked up.
        // Numbers already in _subscriptions are skipped, so handlers are never attached twice.
        foreach (var entry in _manager.Connections.Where(x => x.Value.IsMyWer))
        {
            if (_subscriptions.ContainsKey(entry.Key))
            {
                continue;
            }

            var number = entry.Key;
            Action<byte, DateTime, DateTimeOffset> handler = (readerId, decoderTime, receivedAt) =>
                Dispatcher.BeginInvoke(() => OnClockReceived(number, readerId, decoderTime, receivedAt));
            entry.Value.MyWerClockReceived += handler;
            _subscriptions[number] = (entry.Value, handler);

            // A manual test passing completes a waiter only while Synchronize_Click has one
            // registered; otherwise it is dropped.
            Action<Passing, DateTimeOffset> manualHandler = (passing, receivedAt) =>
            {
                if (_manualWaiters.TryGetValue(number, out var waiter))
                {
                    waiter.TrySetResult((passing, receivedAt));
                }
            };
            entry.Value.MyWerManualTestReceived += manualHandler;
            _manualSubscriptions[number] = (entry.Value, manualHandler);
        }
    }

    private async void PollTimer_Tick(object? sender, EventArgs e)
    {
        PcClockText.Text = DateTime.Now.ToString("HH:mm:ss.fff");
        await PollAsync();
    }

    private async Task PollAsync()
    {
        if (_polling)
        {
            return;
        }

        _polling = true;
        try
        {
            SubscribeConnections();
            var tasks = new List<Task>();
            foreach (var row in Rows)
            {
                if (!_manager.Connections.TryGetValue(row.StopwatchNumber, out var connection) || !connection.IsMyWer)
                {
                    row.Status = Localization.T("Déconnecté", _settings.Language);
                    row.StatusBrush = Brushes.IndianRed;
                    continue;
                }

                // A row that has answered before but not within 3 s is flagged. A row that has
                // never answered keeps its status. A new reply overwrites either.
                if (row.LastResponse is { } lastResponse &&
                    DateTimeOffset.Now - lastResponse > TimeSpan.FromSeconds(3))
                {
                    row.Status = Localization.T("Pas de réponse", _settings.Language);
                    row.StatusBrush = Brushes.IndianRed;
                }

                // Recorded just before sending, so the midpoint estimate includes the send time.
                _requestStarted[row.StopwatchNumber] = DateTimeOffset.Now;
                tasks.Add(RequestClockSafeAsync(row, connection));
            }
            // Requests run concurrently. RequestClockSafeAsync catches each failure into its row,
            // so one decoder's error does not fail the whole poll.
            await Task.WhenAll(tasks);
        }
        finally
        {
            _polling = false;
        }
    }

    private async Task RequestClockSafeAsync(DecoderSynchronizationRow row, DecoderConnection connection)
    {
        try
        {
            await connection.RequestMyWerClockAsync();
        }
        catch (Exception ex)
        {
            row.Status = ex.Message;
            row.StatusBrush = Brushes.IndianRed;
        }
    }

    private void OnClockReceived(int stopwatchNumber, byte readerId, DateTime decoderTime, DateTimeOffset receivedAt)
    {
        var row = Rows.FirstOrDefault(x => x.StopwatchNumber == stopwatchNumber);
        if (row is null)
        {
            return;
        }

        // With no recorded request time, the start equals receivedAt, so the midpoint is the
        // receipt time itself.
        var requestStarted = _requestStarted.GetValueOrDefault(stopwatchNumber, receivedAt);
        // This assumes the decoder read its clock halfway through the round trip. For example, a
        // request at 10:00:00.000 and a reply at .040 give a midpoint of .020. A decoder time of
        // 10:00:00.035 then gives +15 ms.
        var requestMidpoint = requestStarted + TimeSpan.FromTicks((receivedAt - requestStarted).Ticks / 2);
        // The decoder time is compared with the midpoint as local wall-clock time.
        var offset = decoderTime - requestMidpoint.LocalDateTime;

        row.ReaderLabel = $"MCI 330 · {readerId}";
        row.DecoderTimeText = decoderTime.ToString("HH:mm:ss.fff");
        row.OffsetMilliseconds = offset.TotalMilliseconds;
        // Positive offsets get a plus sign and zero prints plainly: 15.4 shows "+15 ms" and -3.6
        // shows "-4 ms".
        row.OffsetText = $"{offset.TotalMilliseconds:+0;-0;0} ms";
        row.LastResponse = receivedAt;
        // A decoder within 20 ms either way of the PC clock counts as synchronised.
        var synchronized = Math.Abs(offset.TotalMilliseconds) <= 20;
        row.Status = Localization.T(synchronized ? "Synchronisé" : "Décalage détecté", _settings.Language);
        row.StatusBrush = synchronized ? Brushes.MediumSeaGreen : Brushes.Goldenrod;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Rows that have never replied are left out of the maximum offset but still counted in the
        // total.
        var responding = Rows.Where(x => x.LastResponse.HasValue).ToList();
        if (responding.Count == 0)
        {
            SummaryText.Text = Localization.F("{0} décodeur(s) configuré(s) · attente des réponses", _settings.Language, Rows.Count);
            return;
        }

        var maxOffset = responding.Max(x => Math.Abs(x.OffsetMilliseconds));
        SummaryText.Text = Localization.F("{0}/{1} décodeur(s) en ligne · écart maximum {2:0} ms",
            _settings.Language, responding.Count, Rows.Count, maxOffset);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await PollAsync();

    private async void Synchronize_Click(object sender, RoutedEventArgs e)
    {
        var selected = Rows.Where(x => x.IsSelected)
            .Where(x => _manager.Connections.TryGetValue(x.StopwatchNumber, out var c) && c.IsMyWer)
            .ToList();
        if (selected.Count == 0)
        {
            LocalizedDialog.Show(Localization.T("Sélectionnez au moins un décodeur MyWER connecté.", _settings.Language),
                Localization.T("Synchronisation", _settings.Language), _settings.Language, this);
            return;
        }

        // Disabling the button prevents overlapping runs. The finally block re-enables it even
        // when the run fails.
        SynchronizeButton.IsEnabled = false;
        try
        {
            var pcNow = DateTime.Now;
            // Targets 507 ms past the current second, moving to the next second if that is less
            // than 100 ms away. At 12:00:05.200 the target is 12:00:05.507. At 12:00:05.450 it
            // would be only 57 ms ahead, so it becomes 12:00:06.507.
            var t0 = new DateTime(pcNow.Year, pcNow.Month, pcNow.Day, pcNow.Hour, pcNow.Minute, pcNow.Second, 507, DateTimeKind.Local);
            if (t0 <= pcNow.AddMilliseconds(100))
            {
                t0 = t0.AddSeconds(1);
            }

            // All selected decoders are sent the same t0 as soon as that instant is reached.
            await WaitPreciselyAsync(t0);
            await Task.WhenAll(selected.Select(async row =>
            {
                if (!_manager.Connections.TryGetValue(row.StopwatchNumber, out var connection))
                {
                    return;
                }

                row.Status = Localization.T("Synchronisation en cours…", _settings.Language);
                row.StatusBrush = Brushes.DodgerBlue;
                await connection.SetMyWerClockAsync(t0);
            }));

            await WaitPreciselyAsync(t0.AddMilliseconds(2000));
            await Task.WhenAll(selected.Select(row => _manager.Connections[row.StopwatchNumber].ResetMyWerAsync()));

            // After a fixed 3 s wait, reconnection is checked every 100 ms for up to 5 s more. The
            // IOException thrown below ends in the error dialog.
            await Task.Delay(3000);
            var reconnectDeadline = DateTime.UtcNow.AddSeconds(5);
            while (selected.Any(row => !_manager.Connections[row.StopwatchNumber].IsMyWer) &&
                   DateTime.UtcNow < reconnectDeadline)
            {
                await Task.Delay(100);
            }

            if (selected.Any(row => !_manager.Connections[row.StopwatchNumber].IsMyWer))
            {
                throw new System.IO.IOException("Un ou plusieurs décodeurs ne se sont pas reconnectés après le reset.");
            }

            // Taken before the waiters exist and before any request is sent, so it starts every
            // decoder's round trip.
            var sentAt = DateTimeOffset.Now;
            foreach (var row in selected)
            {
                // Waiters are registered before the requests so a fast reply is not lost.
                // Asynchronous continuations keep the awaiting code off the thread that calls
                // TrySetResult.
                _manualWaiters[row.StopwatchNumber] =
                    new TaskCompletionSource<(Passing, DateTimeOffset)>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            await Task.WhenAll(selected.Select(row => _manager.Connections[row.StopwatchNumber].RequestMyWerManualTestAsync()));
            var completed = new List<(DecoderSynchronizationRow Row, Passing Passing, DateTimeOffset PcReceivedAt)>();
            foreach (var row in selected)
            {
                // Each waiter is awaited in turn for up to 3 s. A timeout throws and ends in the
                // error dialog. Replies that arrive during an earlier wait are already complete
                // when reached.
                var result = await _manualWaiters[row.StopwatchNumber].Task.WaitAsync(TimeSpan.FromSeconds(3));
                completed.Add((row, result.Passing, result.ReceivedAt));
            }

            _manualWaiters.Clear();

            // The spread is the gap between the earliest and latest decoder timestamps, taken as
            // an absolute value.
            var decoderMin = completed.Min(x => x.Passing.Timestamp);
            var decoderSpread = (completed.Max(x => x.Passing.Timestamp) - decoderMin).Duration();
            var spreadMilliseconds = decoderSpread.TotalMilliseconds;
            foreach (var (row, passing, pcReceivedAt) in completed)
            {
                row.DecoderTimeText = passing.Timestamp.LocalDateTime.ToString("HH:mm:ss.fff");
                // Each decoder's offset uses the midpoint between the common send time and that
                // decoder's own receipt time.
                var requestMidpoint = sentAt + TimeSpan.FromTicks((pcReceivedAt - sentAt).Ticks / 2);
                row.OffsetMilliseconds = (passing.Timestamp - requestMidpoint).TotalMilliseconds;
                row.OffsetText = $"{row.OffsetMilliseconds:+0;-0;0} ms";
                // Every row is judged by the spread between decoders, not by its own PC offset.
                // For example, timestamps 3 ms apart mark every row as offset, even if each is
                // close to the PC.
                var synchronized = spreadMilliseconds <= 2;
                row.Status = Localization.T(synchronized ? "Synchronisé" : "Décalage détecté", _settings.Language);
                row.StatusBrush = synchronized ? Brushes.MediumSeaGreen : Brushes.IndianRed;
            }

            SummaryText.Text = Localization.F("Contrôle cmd52 · écart entre décodeurs : {0:0.0} ms", _settings.Language,
                spreadMilliseconds);
            // A normal poll follows so the rows show live clock readings again.
            await PollAsync();
        }
        catch (Exception ex)
        {
            LocalizedDialog.Show(Localization.F("Synchronisation impossible : {0}", _settings.Language, ex.Message),
                Localization.T("Synchronisation", _settings.Language), _settings.Language, this);
        }
        finally
        {
            SynchronizeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// When more than 15 ms remain, it sleeps until about 8 ms before the target; otherwise it
    /// spins briefly and rechecks. With 500 ms left, it delays 492 ms and then spins. It returns at
    /// once if the target has passed.
    /// </summary>
    private static async Task WaitPreciselyAsync(DateTime target)
    {
        while (true)
        {
            var remaining = target - DateTime.Now;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            if (remaining > TimeSpan.FromMilliseconds(15))
            {
                await Task.Delay(remaining - TimeSpan.FromMilliseconds(8));
            }
            else
            {
                Thread.SpinWait(250);
            }
        }
    }

    /// <summary>
    /// The connections belong to the manager and outlive the window, so handlers are detached here
    /// to stop them calling back into a closed window.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _pollTimer.Stop();
        foreach (var (connection, handler) in _subscriptions.Values)
        {
            connection.MyWerClockReceived -= handler;
        }

        foreach (var (connection, handler) in _manualSubscriptions.Values)
        {
            connection.MyWerManualTestReceived -= handler;
        }

        _subscriptions.Clear();
        _manualSubscriptions.Clear();
    }
}

/// <summary>
/// One MyWER decoder in the synchronisation grid; the window changes it after showing it, so it
/// notifies.
/// </summary>
public sealed class DecoderSynchronizationRow : INotifyPropertyChanged
{
    private string _readerLabel = "";
    private string _decoderTimeText = "";
    private double _offsetMilliseconds;
    private string _offsetText = "";
    private string _status = "";
    private Brush _statusBrush = Brushes.Gray;
    private bool _isSelected;
    private DateTimeOffset? _lastResponse;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Init-only properties are set once when the row is built and raise no change notification.
    /// </summary>
    public int StopwatchNumber { get; init; }
    public string Name { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public string ReaderLabel { get => _readerLabel; set => Set(ref _readerLabel, value); }
    public string DecoderTimeText { get => _decoderTimeText; set => Set(ref _decoderTimeText, value); }
    public double OffsetMilliseconds { get => _offsetMilliseconds; set => Set(ref _offsetMilliseconds, value); }
    public string OffsetText { get => _offsetText; set => Set(ref _offsetText, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public Brush StatusBrush { get => _statusBrush; set => Set(ref _statusBrush, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public DateTimeOffset? LastResponse { get => _lastResponse; set => Set(ref _lastResponse, value); }

    /// <summary>
    /// PropertyChanged is raised on every set, even when the value is unchanged. The property name
    /// comes from the calling member.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
