namespace Peldevik.Timing;

/// <summary>
/// Le rôle d'un canal de détection dans la boucle kart.
/// </summary>
public enum TimingChannelRole
{
    /// <summary>
    /// Boucle de chronométrage du tour.
    /// </summary>
    Lap,

    /// <summary>
    /// Entrée dans les stands.
    /// </summary>
    PitEntry,

    /// <summary>
    /// Sortie des stands / reprise de piste.
    /// </summary>
    PitExit,

    /// <summary>
    /// Voie non routée.
    /// </summary>
    Auxiliary = 3
}
