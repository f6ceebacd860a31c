namespace Peldevik.Timing;

/// <summary>
/// Represents a single timing session, including its configuration and current state.
/// </summary>
public sealed class SessionRecord
{
    /// <summary>
    /// Gets the unique identifier for the session.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets the name of the timing session.
    /// </summary>
    public string Name { get; set; } = "Session";

    /// <summary>
    /// Gets the date and time when the session started, expressed as an offset from UTC.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Gets or sets the date and time when the session ended, if it has concluded.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }

    /// <summary>
    /// Gets the number of required pit stops in this session.
    /// </summary>
    public int RequiredPitStops { get; init; }

    /// <summary>Gets the minimum duration for a counted pit stop.</summary>
    public int MinimumPitStopMilliseconds { get; init; }
}
