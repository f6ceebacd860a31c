/*
 * Shows the standings of one archived session in a dialog. The constructor asks the timing engine
 * for standings by the session's id and classification mode, turns each entry into display
 * strings, binds them to the grid, and then localizes the window and the grid's columns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Peldevik.Timing;

public partial class SessionHistoryDetailWindow : Window
{
    public SessionHistoryDetailWindow(AppSettings settings, TimingEngine engine, PlannedSession session)
    {
        InitializeComponent();
        SessionTitle.Text = session.Name;
        SessionDate.Text = session.ScheduledAt.ToString("f", System.Globalization.CultureInfo.CurrentCulture);
        StandingsGrid.ItemsSource = engine.GetStandings(session.Id, session.ClassificationMode).Select(x => new
        {
            x.Position,
            x.Kart,
            x.Class,
            x.Driver,
            x.Laps,
            BestLap = Format(x.BestLapMilliseconds),
            LastLap = Format(x.LastLapMilliseconds),
            Gap = x.Position == 1 ? "–" : "+" + FormatGap(x.GapMilliseconds)
        }).ToList();
        Localization.Apply(this, settings.Language);
        Localization.ApplyColumns(StandingsGrid, settings.Language);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Formats as minutes:seconds.milliseconds; for example, 83456 gives 1:23.456, and zero or
    /// negative values give an empty cell.
    /// </summary>
    private static string Format(long ms) => ms <= 0 ? "" : $"{ms / 60000:0}:{(ms / 1000) % 60:00}.{ms % 1000:000}";

    /// <summary>
    /// Gaps under a minute drop the minutes part, so 1234 gives 1.234; a gap of 0 gives 0.000
    /// rather than an empty string.
    /// </summary>
    private static string FormatGap(long ms) => ms >= 60000 ? Format(ms) : $"{ms / 1000}.{ms % 1000:000}";
}
