namespace Peldevik.Timing;

/// <summary>
/// Represents a completed pit stop for one transponder within a racing session.
/// </summary>
/// <param name="SessionId">Identifier of the owning session.</param>
/// <param name="EnteredAt">Timestamp when the vehicle entered the pit lane.</param>
/// <param name="ExitedAt">Timestamp when the vehicle exited the pit lane.</param>
/// <param name="Driver">Display name of the driver.</param>
/// <param name="Kart">Vehicle identifier, such as a kart number.</param>
/// <param name="Transponder">Transponder identifier that produced the pass events.</param>
/// <param name="DurationMilliseconds">Elapsed pit-stop time in milliseconds.</param>
/// <param name="StopNumber">Pit-stop number for the transponder during the session.</param>
/// <param name="IsValid">Indicates whether this stop is valid.</param>
public sealed record PitStopRecord(
    Guid SessionId,
    DateTimeOffset EnteredAt,
    DateTimeOffset ExitedAt,
    string Driver,
    string Kart,
    string Transponder,
    long DurationMilliseconds,
    int StopNumber,
    bool IsValid = true);
