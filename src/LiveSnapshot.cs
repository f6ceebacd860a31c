namespace Peldevik.Timing;

/// <summary>
/// Immutable copy of the live timing state, so every consumer sees a complete, atomic state.
/// </summary>
public sealed class LiveSnapshot
{
    /// <summary>
    /// Empty until populated; consumers receive the whole snapshot at once, so these init-only
    /// values never change after construction.
    /// </summary>
    public string Track { get; init; } = "";
    public string Session { get; init; } = "";
    public int RemainingSeconds { get; init; }
    public string Flag { get; init; } = "READY";
    public DateTimeOffset ServerTime { get; init; } = DateTimeOffset.Now;

    public bool PitStopsEnabled { get; init; }
    public int RequiredPitStops { get; init; }
    public IReadOnlyList<string> SectorNames { get; init; } = [];
    public bool ShowCheckeredAnimation { get; init; }
    /// <summary>
    /// Used only when ShowCheckeredAnimation is true; the default names one animation key.
    /// </summary>
    public string CheckeredAnimation { get; init; } = "christmas-santa-elf";
    public IReadOnlyList<Standing> Standings { get; init; } = [];
}
