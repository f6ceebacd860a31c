namespace Peldevik.Timing;

/// <summary>
/// Represents a driver's current standing and timing information within a racing session.
/// </summary>
/// <remarks>This record encapsulates key timing data for a driver, including their position, best and last lap
/// times, total lap count, sector times, and any pit stop information. It is typically used to display up-to-date
/// leaderboard and performance metrics during a live racing session.</remarks>
public sealed record Standing(
    int Position, string Driver, string Class, string Kart,
    string Transponder, long BestLapMilliseconds, int Laps,
    long GapMilliseconds, long LastLapMilliseconds,
    IReadOnlyDictionary<string, long>? SectorMilliseconds = null,
    int PitStops = 0,
    long PitTimeMilliseconds = 0);
