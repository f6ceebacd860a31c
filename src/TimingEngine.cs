using System.IO;
using System.Text.Json;

namespace Peldevik.Timing;

/// <summary>
/// Une passe valide numérotée en réception : le numéro (n°) est l'ordre d'arrivée dans l'application,
/// d'un même décodeur ou de plusieurs. Le drapeau ne mute jamais Passing.
/// </summary>
public sealed class ReceptionRecord(long number, Passing passing, string identity, RaceFlag flag)
{
    /// <summary>Numéro de passe en réception (ordre d'arrivée global).</summary>
    public long Number { get; } = number;
    /// <summary>
    /// Passing is stored unchanged. Every flag or verdict lives on this record instead.
    /// </summary>
    public Passing Passing { get; } = passing;
    public string Identity { get; } = identity;
    public RaceFlag Flag { get; } = flag;

    /// <summary>Durée du tour qui se termine à cette passe (ms) ; null si première passe, hors session active, trop courte ou pendant Stop&Go.</summary>
    public long? LapMilliseconds { get; set; }

    /// <summary>Secteur validé par cette passe (ms) ; null si pas de secteur actif sur ce boîtier, première passe ou hors session.</summary>
    public string? SectorName { get; set; }
    /// <summary>
    /// SectorName and SectorMilliseconds are meant to be set together, and both stay null when no
    /// sector is closed.
    /// </summary>
    public long? SectorMilliseconds { get; set; }

    /// <summary>
    /// This is null unless the passing ends a pit stop.
    /// </summary>
    public long? PitStopDurationMilliseconds { get; set; }

    /// <summary>Passage refusé par l'instructeur — l'antirebond ne peut pas le recréer.</summary>
    public bool IsRejected { get; set; }

    /// <summary>Passage injecté manuellement : aucun antirebond, le prochain tour part de lui.</summary>
    public bool IsForcedAccepted { get; set; }
}

/// <summary>
/// SectorMilliseconds is keyed by sector name and stays null when no sectors are defined.
/// </summary>
public sealed record LapRecord(Guid SessionId, DateTimeOffset At, string Driver, string Kart, string Transponder, long LapMilliseconds, int LapNumber, IReadOnlyDictionary<string, long>? SectorMilliseconds = null);
/// <summary>
/// Transponder is the only kart identifier in this record, so resolving a driver has to go through
/// the park.
/// </summary>
public sealed record SectorTimeRecord(Guid SessionId, DateTimeOffset At, string Name, string Transponder, long Milliseconds);

/// <summary>
/// Turns passings into receptions, laps, sector times, pit stops and standings. Decoder threads
/// call ProcessAsync while the UI thread reads, so every member works under one lock. Sessions,
/// laps, sector times and pit stops are kept in timing.json beside settings.json; receptions live
/// in memory only.
/// </summary>
public sealed class TimingEngine
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Driver, string Kart, string Category)> _identities = new();
    private readonly List<ReceptionRecord> _receptions = [];
    /// <summary>Per-kart timing state of the current session, keyed by transponder.</summary>
    private readonly Dictionary<string, KartState> _karts = new();
    private readonly TimingData _data;
    private long _lastNumber;
    /// <summary>Receptions numbered from here on belong to the current session.</summary>
    private long _sessionFirstNumber;
    private DateTimeOffset _checkeredAt;
    private IReadOnlyList<Standing>? _frozen;
    private ClassificationMode _classification;
    private TimeSpan _duration;
    private int _targetLaps;
    private int _extraLaps;
    private int _minimumLapMilliseconds;
    private HashSet<string> _sessionKarts = [];

    public event Action? Changed;
    public event Action<Passing>? PassingReadyForBeep;
    public event Action<Passing>? PassingAccepted;

    public TimingEngine(AppSettings settings)
    {
        Settings = settings;
        _data = Load();
    }

    public AppSettings Settings { get; }
    public SessionRecord? CurrentSession { get; private set; }
    public FinishMode CurrentFinishMode { get; private set; }
    public RaceFlag CurrentFlag { get; private set; }

    public bool HasPitStopTiming =>
        Settings.TimingChannels.Any(x => x.Enabled && x.Role == TimingChannelRole.PitEntry) &&
        Settings.TimingChannels.Any(x => x.Enabled && x.Role == TimingChannelRole.PitExit);

    public int ExpectedFinishers { get { lock (_gate) return _karts.Count; } }
    public int CheckeredFinishers { get { lock (_gate) return _karts.Values.Count(x => x.Finished); } }
    public bool HaveAllPassedCheckered() { lock (_gate) return _karts.Values.All(x => x.Finished); }

    public Task ProcessAsync(Passing passing)
    {
        PassingReadyForBeep?.Invoke(passing);
        bool timed;
        lock (_gate)
        {
            var reception = new ReceptionRecord(++_lastNumber, passing, Identity(passing.Transponder).Driver, CurrentFlag);
            _receptions.Add(reception);
            timed = Time(reception);
            if (timed) Save();
        }
        if (timed) PassingAccepted?.Invoke(passing);
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public void Assign(string transponder, string driver, string kart, string category)
    {
        lock (_gate) _identities[transponder] = (driver, kart, category);
        Changed?.Invoke();
    }

    public string GetIdentity(string transponder)
    {
        lock (_gate) return Identity(transponder).Driver;
    }

    public void StartSession(string name, FinishMode finishMode, TimeSpan duration, int targetLaps, int extraLaps, Guid? id,
        ClassificationMode classification, IEnumerable<string> karts, int minimumLapMilliseconds, int requiredPitStops,
        int minimumPitStopMilliseconds)
    {
        lock (_gate)
        {
            EndCurrent();
            var sessionId = id ?? Guid.NewGuid();
            // A session started again replaces the results of its previous run.
            _data.Sessions.RemoveAll(x => x.Id == sessionId);
            EraseResults(sessionId);
            CurrentSession = new SessionRecord { Id = sessionId, Name = name, RequiredPitStops = requiredPitStops, MinimumPitStopMilliseconds = minimumPitStopMilliseconds };
            _data.Sessions.Add(CurrentSession);
            CurrentFinishMode = finishMode;
            _duration = duration;
            _targetLaps = targetLaps;
            _extraLaps = extraLaps;
            _classification = classification;
            _minimumLapMilliseconds = minimumLapMilliseconds;
            _sessionKarts = karts.ToHashSet();
            _sessionFirstNumber = _lastNumber + 1;
            _frozen = null;
            Save();
        }
        Changed?.Invoke();
    }

    public void EndSession()
    {
        lock (_gate)
        {
            EndCurrent();
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Erases a session's laps, sector times and pit stops. The current session also loses its
    /// receptions (numbering restarts at 1) and its clock restarts under the same id.
    /// </summary>
    public void ResetSession(Guid id)
    {
        lock (_gate)
        {
            EraseResults(id);
            if (CurrentSession is { } current && current.Id == id)
            {
                _data.Sessions.Remove(current);
                CurrentSession = new SessionRecord { Id = id, Name = current.Name, RequiredPitStops = current.RequiredPitStops, MinimumPitStopMilliseconds = current.MinimumPitStopMilliseconds };
                _data.Sessions.Add(CurrentSession);
                _receptions.Clear();
                _lastNumber = 0;
                _sessionFirstNumber = 1;
                _karts.Clear();
                _frozen = null;
            }
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Red freezes the classification; any other flag releases it.</summary>
    public void SetFlag(RaceFlag flag)
    {
        lock (_gate)
        {
            CurrentFlag = flag;
            if (flag == RaceFlag.Checkered) _checkeredAt = DateTimeOffset.Now;
            _frozen = flag == RaceFlag.Red ? Standings() : null;
            _receptions.Add(new ReceptionRecord(++_lastNumber, new Passing("FLAG", "", DateTimeOffset.Now, 0, 0, 0, flag.ToString()), FlagName(flag), flag));
        }
        Changed?.Invoke();
    }

    public void FreezeClassification()
    {
        lock (_gate) _frozen = Standings();
        Changed?.Invoke();
    }

    public bool ShouldAutoFinish()
    {
        lock (_gate)
        {
            if (CurrentSession is not { } session) return false;
            var deadline = session.StartedAt + _duration;
            var leader = Rank(session.Id, ClassificationMode.RaceLaps).FirstOrDefault();
            return CurrentFinishMode switch
            {
                FinishMode.Temps => DateTimeOffset.Now >= deadline,
                FinishMode.Tours => leader != null && leader.Laps >= _targetLaps,
                _ => DateTimeOffset.Now >= deadline && leader != null &&
                     _data.Laps.Count(x => x.SessionId == session.Id && x.Transponder == leader.Transponder && x.At >= deadline) >= _extraLaps
            };
        }
    }

    public IReadOnlyList<ReceptionRecord> GetPassings()
    {
        lock (_gate) return _receptions.ToList();
    }

    /// <summary>Accepts a rejected reception of the current session and recalculates it.</summary>
    public bool ValidatePassing(long number)
    {
        lock (_gate)
        {
            var reception = CurrentSession == null ? null : SessionReceptions().FirstOrDefault(x => x.Number == number && x.IsRejected);
            if (reception == null) return false;
            reception.IsForcedAccepted = true;
            Recalculate();
        }
        Changed?.Invoke();
        return true;
    }

    public void RecalculateCurrentSession()
    {
        lock (_gate) Recalculate();
        Changed?.Invoke();
    }

    /// <summary>The frozen classification while one is frozen, else the current session's.</summary>
    public IReadOnlyList<Standing> GetStandings()
    {
        lock (_gate) return Standings();
    }

    public IReadOnlyList<Standing> GetStandings(Guid sessionId, ClassificationMode mode)
    {
        lock (_gate) return Rank(sessionId, mode);
    }

    public IReadOnlyList<LapRecord> GetLaps(Guid sessionId)
    {
        lock (_gate) return _data.Laps.Where(x => x.SessionId == sessionId).ToList();
    }

    public LiveSnapshot Snapshot(PeriodKind? period = null)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.Now;
            var remaining = CurrentSession == null || CurrentFinishMode == FinishMode.Tours
                ? 0 : Math.Max(0, (int)Math.Ceiling((CurrentSession.StartedAt + _duration - now).TotalSeconds));
            return new LiveSnapshot
            {
                Track = Settings.TrackName,
                Session = CurrentSession?.Name ?? "Inter-session",
                RemainingSeconds = remaining,
                Flag = CurrentSession == null ? "READY" : CurrentFlag.ToString().ToUpperInvariant(),
                ServerTime = now,
                PitStopsEnabled = HasPitStopTiming,
                RequiredPitStops = CurrentSession?.RequiredPitStops ?? 0,
                SectorNames = Settings.SectorDefinitions.Where(x => x.Enabled).Select(x => x.Name).ToList(),
                ShowCheckeredAnimation = Settings.TvCheckeredAnimationEnabled && CurrentFlag == RaceFlag.Checkered &&
                    now - _checkeredAt < TimeSpan.FromSeconds(Settings.TvCheckeredAnimationSeconds),
                CheckeredAnimation = Settings.TvCheckeredAnimation,
                Standings = period is { } kind ? PeriodStandings(kind) : Standings()
            };
        }
    }

    /// <summary>
    /// The VERO frame for a passing that just completed a lap of the current session, when its
    /// kart has a display; null otherwise. Gaps count in laps when the lap counts differ.
    /// </summary>
    public byte[]? BuildVeroFrame(Passing passing, VeroSettings vero)
    {
        lock (_gate)
        {
            var reception = CurrentSession == null ? null : SessionReceptions().LastOrDefault(x => x.Passing == passing && x.LapMilliseconds.HasValue);
            var kart = Identity(passing.Transponder).Kart.Trim();
            var display = vero.Assignments.FirstOrDefault(x => string.Equals(x.Kart.Trim(), kart, StringComparison.OrdinalIgnoreCase));
            if (reception == null || display == null) return null;
            var standings = Rank(CurrentSession!.Id, _classification);
            var index = standings.FindIndex(x => x.Transponder == passing.Transponder);
            var own = standings[index];
            var leader = index > 0 ? standings[0] : null;
            var ahead = index > 0 ? standings[index - 1] : null;
            return VeroProtocol.Encode(vero.BaseId, vero.TransmitterId, display.ReceiverId, reception.LapMilliseconds!.Value, own.Position, own.Laps,
                leader == null || leader.Laps != own.Laps ? null : own.GapMilliseconds,
                ahead == null || ahead.Laps != own.Laps ? null : own.GapMilliseconds - ahead.GapMilliseconds,
                leader == null || leader.Laps == own.Laps ? null : leader.Laps - own.Laps,
                ahead == null || ahead.Laps == own.Laps ? null : ahead.Laps - own.Laps);
        }
    }

    private IEnumerable<ReceptionRecord> SessionReceptions() => _receptions.Where(x => x.Number >= _sessionFirstNumber);

    private (string Driver, string Kart, string Category) Identity(string transponder) =>
        _identities.TryGetValue(transponder, out var identity) ? identity : (transponder, "", "");

    private IReadOnlyList<Standing> Standings() => _frozen ?? (CurrentSession is { } session ? Rank(session.Id, _classification) : []);

    private void EndCurrent()
    {
        if (CurrentSession == null) return;
        CurrentSession.EndedAt = DateTimeOffset.Now;
        CurrentSession = null;
        _karts.Clear();
    }

    private void EraseResults(Guid sessionId)
    {
        _data.Laps.RemoveAll(x => x.SessionId == sessionId);
        _data.Sectors.RemoveAll(x => x.SessionId == sessionId);
        _data.PitStops.RemoveAll(x => x.SessionId == sessionId);
    }

    /// <summary>Rebuilds the current session from its receptions sorted by passing time.</summary>
    private void Recalculate()
    {
        if (CurrentSession is not { } session) return;
        EraseResults(session.Id);
        _karts.Clear();
        foreach (var reception in SessionReceptions().OrderBy(x => x.Passing.Timestamp).ToList())
        {
            reception.LapMilliseconds = null;
            reception.SectorName = null;
            reception.SectorMilliseconds = null;
            reception.PitStopDurationMilliseconds = null;
            reception.IsRejected = false;
            Time(reception);
        }
        Save();
    }

    /// <summary>Times one reception into the current session; false when it counts for nothing.</summary>
    private bool Time(ReceptionRecord reception)
    {
        var passing = reception.Passing;
        if (CurrentSession is not { } session || passing.Loop == "FLAG" ||
            (_sessionKarts.Count > 0 && !_sessionKarts.Contains(passing.Transponder)))
            return false;
        var channels = Settings.TimingChannels.Where(x => x.Enabled).ToList();
        TimingChannelRole? role = channels.Count == 0 ? TimingChannelRole.Lap : channels.FirstOrDefault(x => IsAt(passing, x.StopwatchNumber, x.Channel))?.Role;
        var sectors = Settings.SectorDefinitions.Where(x => x.Enabled).ToList();
        var sectorPoint = sectors.Any(x => IsAt(passing, x.StartStopwatchNumber, x.StartChannel) || IsAt(passing, x.EndStopwatchNumber, x.EndChannel));
        if (role is null && !sectorPoint) return false;

        if (!_karts.TryGetValue(passing.Transponder, out var kart)) _karts[passing.Transponder] = kart = new KartState();
        var (driver, kartNumber, _) = Identity(passing.Transponder);
        var at = passing.Timestamp;
        // Sectors close before the lap does, so a sector ending on the line belongs to that lap.
        foreach (var sector in sectors)
        {
            if (IsAt(passing, sector.EndStopwatchNumber, sector.EndChannel) && kart.SectorStarts.Remove(sector.Name, out var started))
            {
                var sectorMilliseconds = Milliseconds(started, at);
                reception.SectorName = sector.Name;
                reception.SectorMilliseconds = sectorMilliseconds;
                kart.LapSectors[sector.Name] = sectorMilliseconds;
                _data.Sectors.Add(new SectorTimeRecord(session.Id, at, sector.Name, passing.Transponder, sectorMilliseconds));
            }
            if (IsAt(passing, sector.StartStopwatchNumber, sector.StartChannel)) kart.SectorStarts[sector.Name] = at;
        }

        if (role == TimingChannelRole.PitEntry) kart.PitEntry = at;
        else if (role == TimingChannelRole.PitExit && kart.PitEntry is { } entered)
        {
            var stopMilliseconds = Milliseconds(entered, at);
            kart.PitEntry = null;
            reception.PitStopDurationMilliseconds = stopMilliseconds;
            _data.PitStops.Add(new PitStopRecord(session.Id, entered, at, driver, kartNumber, passing.Transponder, stopMilliseconds,
                ++kart.PitStops, stopMilliseconds >= session.MinimumPitStopMilliseconds));
        }
        else if (role == TimingChannelRole.Lap)
        {
            // Under the checkered flag a kart's first crossing still counts, later ones do not.
            if (kart.Finished) return false;
            if (kart.LapStart is { } start)
            {
                var lapMilliseconds = Milliseconds(start, at);
                var minimum = _minimumLapMilliseconds > 0 ? _minimumLapMilliseconds : Settings.MinimumLapMilliseconds;
                if (!reception.IsForcedAccepted && lapMilliseconds < minimum)
                {
                    reception.IsRejected = true;
                    return false;
                }
                reception.LapMilliseconds = lapMilliseconds;
                _data.Laps.Add(new LapRecord(session.Id, at, driver, kartNumber, passing.Transponder, lapMilliseconds, ++kart.Laps,
                    sectors.Count == 0 ? null : new Dictionary<string, long>(kart.LapSectors)));
                kart.LapSectors.Clear();
            }
            kart.LapStart = at;
            kart.Finished = reception.Flag == RaceFlag.Checkered;
        }
        return true;
    }

    /// <summary>A null stopwatch number matches every stopwatch; channels compare as TimingChannelsWindow does.</summary>
    private static bool IsAt(Passing passing, int? stopwatchNumber, string channel) =>
        (stopwatchNumber is null || stopwatchNumber == passing.StopwatchNumber) &&
        string.Equals(NormalizeChannel(channel), NormalizeChannel(passing.Loop), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeChannel(string value) =>
        value.Trim().StartsWith("MCI330-", StringComparison.OrdinalIgnoreCase) ? value.Trim()[7..] : value.Trim();

    private static long Milliseconds(DateTimeOffset from, DateTimeOffset to) => (long)(to - from).TotalMilliseconds;

    /// <summary>
    /// Karts that crossed the lap line in the session. BestLap ranks by best lap, the gap being the
    /// difference of best laps; RaceLaps ranks by laps, then by who completed them first, the gap
    /// being the time behind the leader at the same lap count.
    /// </summary>
    private List<Standing> Rank(Guid sessionId, ClassificationMode mode)
    {
        var laps = _data.Laps.Where(x => x.SessionId == sessionId).ToList();
        var transponders = laps.Select(x => x.Transponder).ToList();
        if (CurrentSession?.Id == sessionId) transponders.AddRange(_karts.Where(x => x.Value.LapStart != null).Select(x => x.Key));
        var rows = transponders.Distinct().Select(transponder =>
        {
            var own = laps.Where(x => x.Transponder == transponder).OrderBy(x => x.LapNumber).ToList();
            var sectors = _data.Sectors.Where(x => x.SessionId == sessionId && x.Transponder == transponder)
                .GroupBy(x => x.Name).ToDictionary(x => x.Key, x => x.Min(s => s.Milliseconds));
            var stops = _data.PitStops.Where(x => x.SessionId == sessionId && x.Transponder == transponder && x.IsValid).ToList();
            return (Transponder: transponder, Laps: own, Best: own.MinBy(x => x.LapMilliseconds), Sectors: sectors, Stops: stops);
        });
        var ordered = (mode == ClassificationMode.RaceLaps
            ? rows.OrderByDescending(x => x.Laps.Count).ThenBy(x => x.Laps.LastOrDefault()?.At ?? DateTimeOffset.MaxValue)
            : rows.OrderBy(x => x.Best?.LapMilliseconds ?? long.MaxValue).ThenBy(x => x.Best?.At ?? DateTimeOffset.MaxValue)).ToList();
        var leader = ordered.FirstOrDefault();
        return ordered.Select((x, index) =>
        {
            var gap = mode == ClassificationMode.RaceLaps
                ? x.Laps.Count == 0 ? 0 : Milliseconds(leader.Laps[x.Laps.Count - 1].At, x.Laps[^1].At)
                : x.Best == null || leader.Best == null ? 0 : x.Best.LapMilliseconds - leader.Best.LapMilliseconds;
            var identity = Identity(x.Transponder);
            var last = x.Laps.LastOrDefault();
            return new Standing(index + 1, last?.Driver ?? identity.Driver, identity.Category, last?.Kart ?? identity.Kart, x.Transponder,
                x.Best?.LapMilliseconds ?? 0, x.Laps.Count, gap, last?.LapMilliseconds ?? 0,
                x.Sectors.Count == 0 ? null : x.Sectors, x.Stops.Count, x.Stops.Sum(s => s.DurationMilliseconds));
        }).ToList();
    }

    /// <summary>Best laps set since the start of the day, week (from Monday), month or year, over every session, one row per driver.</summary>
    private List<Standing> PeriodStandings(PeriodKind period)
    {
        var today = DateTime.Today;
        var from = period switch
        {
            PeriodKind.Jour => today,
            PeriodKind.Semaine => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)),
            PeriodKind.Mois => new DateTime(today.Year, today.Month, 1),
            _ => new DateTime(today.Year, 1, 1)
        };
        var rows = _data.Laps.Where(x => x.At.LocalDateTime >= from)
            .GroupBy(x => x.Driver, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => (Best: x.MinBy(l => l.LapMilliseconds)!, Laps: x.Count(), Last: x.MaxBy(l => l.At)!))
            .OrderBy(x => x.Best.LapMilliseconds).ThenBy(x => x.Best.At).ToList();
        return rows.Select((x, index) => new Standing(index + 1, x.Best.Driver, Identity(x.Best.Transponder).Category, x.Best.Kart,
            x.Best.Transponder, x.Best.LapMilliseconds, x.Laps, x.Best.LapMilliseconds - rows[0].Best.LapMilliseconds,
            x.Last.LapMilliseconds)).ToList();
    }

    private static string FlagName(RaceFlag flag) => flag switch
    {
        RaceFlag.Green => "Drapeau vert",
        RaceFlag.Yellow => "Drapeau jaune",
        RaceFlag.Red => "Drapeau rouge",
        RaceFlag.Blue => "Drapeau bleu",
        RaceFlag.White => "Drapeau blanc",
        RaceFlag.Black => "Drapeau noir",
        RaceFlag.BlackOrange => "Drapeau noir/orange",
        _ => "Drapeau à damier"
    };

    private static string DataPath => Path.Combine(SettingsStore.DirectoryPath, "timing.json");

    private static TimingData Load()
    {
        try
        {
            return File.Exists(DataPath) ? JsonSerializer.Deserialize<TimingData>(File.ReadAllText(DataPath)) ?? new TimingData() : new TimingData();
        }
        catch
        {
            // A file that does not read is kept as timing.json.bak before the next save replaces it.
            if (File.Exists(DataPath)) File.Copy(DataPath, DataPath + ".bak", true);
            return new TimingData();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(SettingsStore.DirectoryPath);
        File.WriteAllText(DataPath, JsonSerializer.Serialize(_data));
    }

    private sealed class TimingData
    {
        public List<SessionRecord> Sessions { get; set; } = [];
        public List<LapRecord> Laps { get; set; } = [];
        public List<SectorTimeRecord> Sectors { get; set; } = [];
        public List<PitStopRecord> PitStops { get; set; } = [];
    }

    private sealed class KartState
    {
        /// <summary>The last counted lap-line passing, where the next lap begins.</summary>
        public DateTimeOffset? LapStart { get; set; }
        public int Laps { get; set; }
        /// <summary>Crossed the line under the checkered flag.</summary>
        public bool Finished { get; set; }
        public DateTimeOffset? PitEntry { get; set; }
        public int PitStops { get; set; }
        public Dictionary<string, DateTimeOffset> SectorStarts { get; } = [];
        /// <summary>Sector times closed during the lap under way.</summary>
        public Dictionary<string, long> LapSectors { get; } = [];
    }
}
