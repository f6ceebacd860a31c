namespace Peldevik.Timing;

public sealed class KartEntry
{
    public string KartNumber { get; set; } = "";
    public string Transponder { get; set; } = "";
    public string Category { get; set; } = "";
    public string DriverName { get; set; } = "";
    /// <summary>
    /// New entries start selected, so a kart added to the park is included unless it is deselected.
    /// </summary>
    public bool Selected { get; set; } = true;
}

public sealed class StopwatchSettings
{
    public int Number { get; set; }
    public bool Enabled { get; set; }
    public bool BeepEnabled { get; set; }
    public ConnectionKind Connection { get; set; } = ConnectionKind.Udp;
    public string SerialPort { get; set; } = "COM1";
    public string IpAddress { get; set; } = "10.81.4.81";
    public int RemotePort { get; set; } = 2008;
    public int LocalPort { get; set; } = 2008;
    public string RelayMode1 { get; set; } = "Aucun";
    public string RelayMode2 { get; set; } = "Aucun";
    public int BeepFrequencyHz { get; set; } = 1000;
}

public sealed class TimingChannelMapping
{
    /// <summary>
    /// A null value leaves the channel tied to no stopwatch, so Channel alone identifies it.
    /// </summary>
    public int? StopwatchNumber { get; set; }
    public TimingChannelRole Role { get; set; }
    public string Name { get; set; } = "";
    public string Channel { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

public sealed class SectorDefinition
{
    public string Name { get; set; } = "";
    /// <summary>
    /// A sector runs from a start point to an end point, each given as a stopwatch number plus a
    /// channel. Start and end may sit on different stopwatches.
    /// </summary>
    public int? StartStopwatchNumber { get; set; }
    public string StartChannel { get; set; } = "";
    public int? EndStopwatchNumber { get; set; }
    public string EndChannel { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

public sealed class PlannedSession
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime ScheduledAt { get; set; }
    public List<KartEntry> Starters { get; set; } = [];
    public FinishMode FinishMode { get; set; }
    public ClassificationMode ClassificationMode { get; set; }
    /// <summary>
    /// DurationSeconds and TargetLaps are both stored, and FinishMode chooses which one applies.
    /// </summary>
    public int DurationSeconds { get; set; }
    public int TargetLaps { get; set; }
    public int ExtraLaps { get; set; }
    /// <summary>
    /// This is a per-session lap floor, while AppSettings.MinimumLapMilliseconds is the
    /// station-wide default of 8000 ms.
    /// </summary>
    public int MinimumLapMilliseconds { get; set; }
    public int RequiredPitStops { get; set; }
    public int MinimumPitStopMilliseconds { get; set; }
}

/// <summary>A session kept for the history window.</summary>
public sealed class ArchivedSession
{
    public PlannedSession Session { get; set; } = new();
}

public sealed class AppSettings
{
    public VeroSettings Vero { get; set; } = new();
    /// <summary>
    /// Connection, SerialPort and DecoderIp up to DecoderLocalPort describe the main decoder link,
    /// which defaults to Serial. StopwatchSettings default to Udp.
    /// </summary>
    public ConnectionKind Connection { get; set; } = ConnectionKind.Serial;
    public string SerialPort { get; set; } = "COM1";
    public string DecoderIp { get; set; } = "10.81.4.81";
    public int DecoderPort { get; set; } = 2008;
    public int DecoderLocalPort { get; set; } = 2008;
    public int WebPort { get; set; } = 8080;
    public int BroadcastPort { get; set; } = 8765;
    public bool BroadcastEnabled { get; set; }
    public string? BroadcastFolderId { get; set; }
    public string? BridgeUrl { get; set; }
    public string? BridgeToken { get; set; }
    public int SessionMinutes { get; set; } = 30;
    /// <summary>
    /// Passings less than 8000 ms after the previous one produce no lap by default.
    /// </summary>
    public int MinimumLapMilliseconds { get; set; } = 8000;
    public string TrackName { get; set; } = "";
    public string? TvLogoPath { get; set; }
    /// <summary>Animation à damier affichée au TV après le drapeau à damiers (rafale de drapeaux
    /// noir et blanc) : avec logo dans le bandeau d'info pendant la rafale, puis retrait du logo
    /// à la fin de la rafale.</summary>
    public bool TvCheckeredAnimationEnabled { get; set; } = true;

    /// <summary>Direction du bandeau d'info pendant la révélation du logo après la rafale :
    /// "Left" (le défaut — le logo sort vers la gauche), "Right" ou "Up" (vertical, plein
    /// écran). Défaut : "Left" (rétrocompat avec les settings existants).</summary>
    public string TvCheckeredAnimation { get; set; } = "Left";

    /// <summary>Durée (secondes) du masquage du logo par la rafale de drapeaux. Défaut 15 s.</summary>
    public int TvCheckeredAnimationSeconds { get; set; } = 15;

    /// <summary>Mode d'affichage par chaîne TV (index = chaîne, 1..4) — miroir sérialisable de
    /// TvDisplayMode pour le retour d'état POST /api/tv/mode. Valeur nominale persistée : c'est
    /// l'état intentionnel de l'instructeur (un 🏁 flash auto ne l'écrase pas).</summary>
    public List<string> TvChannelModes { get; set; } = ["Classement", "Grille de départ", "Grille de départ", "Essais libres"];
    /// <summary>Largeurs des colonnes de la grille live.</summary>
    public List<double> LiveColumnWidths { get; set; } = [170, 200, 90, 90, 90, 90, 80, 70, 160];
    /// <summary>Écran de bienvenue de licence déjà montré ?</summary>
    public bool LicenseWelcomeShown { get; set; }
    /// <summary>Langue de l'interface : "fr" ou "en" (suit la langue du poste au premier
    /// lancement, le choix manuel est persisté).</summary>
    public string Language { get; set; } = "";
    public List<KartEntry> Park { get; set; } = [];
    /// <summary>
    /// This list is kept apart from the categories held by the Park entries, and nothing here keeps
    /// the two in sync.
    /// </summary>
    public List<string> KnownCategories { get; set; } = [];
    public List<PlannedSession> PlannedSessions { get; set; } = [];
    public List<ArchivedSession> ArchivedSessions { get; set; } = [];
    /// <summary>
    /// Eight stopwatch slots are created with numbers 1 to 8, and only slot 1 starts enabled. Other
    /// entries match them by number, not by list index.
    /// </summary>
    public List<StopwatchSettings> Stopwatches { get; set; } = Enumerable.Range(1, 8).Select(static i => new StopwatchSettings { Number = i, Enabled = i == 1 }).ToList();
    public List<TimingChannelMapping> TimingChannels { get; set; } = [];
    public List<SectorDefinition> SectorDefinitions { get; set; } = [];
}
