namespace Peldevik.Timing;

/// <summary>
/// Mode de fin de course.
/// </summary>
public enum FinishMode
{
    /// <summary>
    /// Race ends after a set number of laps.
    /// </summary>
    Tours,            // par nombre de tours
    Temps,            // par durée maximale
    TempsPlusTours
}
