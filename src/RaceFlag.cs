namespace Peldevik.Timing;

/// <summary>
/// Drapeaux de course.
/// </summary>
public enum RaceFlag
{
    /// <summary>
    /// Order follows declaration; values are implicit from 0.
    /// </summary>
    Green,           // Go — course en cours
    Yellow,          // Drapeau jaune
    Red,             // Drapeau rouge
    Blue,            // Drapeau bleu
    White,           // Drapeau blanc
    Black,           // Drapeau noir
    BlackOrange,     // Drapeau noir-orange
    Checkered        // Drapeau à damier — fin de course
}
