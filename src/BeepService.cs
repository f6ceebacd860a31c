using System.Threading.Tasks;

namespace Peldevik.Timing;

/// <summary>
/// Service de bip ponctuel.
/// </summary>
internal static class BeepService
{
    public static Task PlayAsync(int frequencyHz, int durationMilliseconds = 50)
        => Task.Run(() => AudioBeeper.PlayOnce(frequencyHz, durationMilliseconds));

    /// <summary>
    /// Variante non bloquante ; les erreurs du périphérique audio sont ignorées.
    /// </summary>
    public static void FireAndForget(int frequencyHz, int durationMilliseconds = 50)
        => _ = PlaySafelyAsync(frequencyHz, durationMilliseconds);

    private static async Task PlaySafelyAsync(int frequencyHz, int durationMilliseconds)
    {
        try { await PlayAsync(frequencyHz, durationMilliseconds).ConfigureAwait(true); }
        catch { }
    }
}
