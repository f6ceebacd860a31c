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
