/*
 * Lists archived sessions grouped by day and opens the selected one in a detail dialog. The
 * constructor builds one row per archived session from the settings, using lap counts from the
 * timing engine. It then nests those rows under localized day headers for the tree. The settings
 * and engine are kept so the detail window can be built from the same sources.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Peldevik.Timing;

public sealed record SessionHistoryRow(PlannedSession Session, string Date, string Time, string Name, int Participants, int Laps, string ParticipantsLabel, string LapsLabel);
public sealed record SessionHistoryDay(string Label, List<SessionHistoryRow> Sessions);

public partial class SessionHistoryWindow : Window
{
    private readonly AppSettings _settings;
    private readonly TimingEngine _engine;
    public SessionHistoryWindow(AppSettings settings, TimingEngine engine)
    {
        InitializeComponent();
        _settings = settings;
        _engine = engine;
        // Archived entries without a session are skipped, and rows are ordered newest first. The
        // participant count covers only selected starters, and the lap count is the number of laps
        // the engine holds for that session id.
        var rows = settings.ArchivedSessions.Where(x => x.Session != null).OrderByDescending(x => x.Session.ScheduledAt).Select(x => new SessionHistoryRow(x.Session, x.Session.ScheduledAt.ToString("d", System.Globalization.CultureInfo.CurrentCulture), x.Session.ScheduledAt.ToString("HH:mm"), x.Session.Name, x.Session.Starters.Count(k => k.Selected), engine.GetLaps(x.Session.Id).Count, $"{x.Session.Starters.Count(k => k.Selected)} {Localization.T("participants", settings.Language)}", $"{engine.GetLaps(x.Session.Id).Count} {Localization.T("Tours", settings.Language)}")).ToList();
        // Rows are grouped by the calendar date of ScheduledAt, with the newest day first; a day
        // with three sessions gets a label such as the date, a dot, and "3" followed by the
        // localized word.
        HistoryTree.ItemsSource = rows.GroupBy(x => x.Session.ScheduledAt.Date).OrderByDescending(x => x.Key).Select(x => new SessionHistoryDay($"{x.Key:d} · {x.Count()} {Localization.T("Sessions", settings.Language)}", x.ToList())).ToList();
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Localization.Apply(this, settings.Language);
    }
    private void Open_Click(object sender, RoutedEventArgs e) => OpenSelected();
    private void HistoryTree_DoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void OpenSelected()
    {
        // Only session rows open a dialog; day header nodes are skipped, so selecting a header
        // does nothing.
        if (HistoryTree.SelectedItem is SessionHistoryRow row)
            new SessionHistoryDetailWindow(_settings, _engine, row.Session) { Owner = this }.ShowDialog();
    }
}
