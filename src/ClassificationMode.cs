namespace Peldevik.Timing;

/// <summary>
/// Mode de classement d'une épreuve karting.
/// </summary>
public enum ClassificationMode
{
    /// <summary>
    /// Ranking by the single best lap.
    /// </summary>
    BestLap = 0,

    RaceLaps = 1
}
