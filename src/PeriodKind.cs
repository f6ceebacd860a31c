namespace Peldevik.Timing;

/// <summary>
/// Types de périodes pour le classement.
/// </summary>
public enum PeriodKind
{
    /// <summary>
    /// Ranking periods: day, week, month, year.
    /// </summary>
    Jour,
    Semaine,
    Mois,
    Annee
}
