/*
 * Edits a copy of the timing channel mappings and sector definitions held in AppSettings, and
 * writes them back only when Save succeeds. The constructor builds the localized choice lists for
 * the grids. It then clones the stored channels and sectors, or generated defaults when a list is
 * empty, into observable collections that the XAML binds to. Save_Click commits pending grid edits
 * and runs three checks in order. Any failed check shows a localized dialog and returns without
 * touching settings or setting DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Peldevik.Timing;

public partial class TimingChannelsWindow : Window
{
    /// <summary>
    /// Read once in the constructor, and overwritten in Save_Click only after every check passes.
    /// </summary>
    private readonly AppSettings _settings;

    public TimingChannelsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        var language = settings.Language;
        // The first entry has a null number, so a row can show "none". Save rejects an enabled
        // channel or sector left on it.
        StopwatchChoices = new[] { new StopwatchChoice(null, Localization.T("Aucun", language)) }
            .Concat(settings.Stopwatches.Select(x => new StopwatchChoice(x.Number, $"{Localization.T("Chronomètre", language)} {x.Number}")))
            .ToArray();
        RoleChoices = new[]
        {
            new RoleChoice(TimingChannelRole.Lap, Localization.T("Tour", language)),
            new RoleChoice(TimingChannelRole.PitEntry, Localization.T("Entrée stands", language)),
            new RoleChoice(TimingChannelRole.PitExit, Localization.T("Sortie stands", language)),
            new RoleChoice(TimingChannelRole.Auxiliary, Localization.T("Auxiliaire", language))
        };
        // An empty stored list falls back to defaults. Each item is cloned so grid edits never
        // reach the objects inside settings before Save.
        var source = settings.TimingChannels.Count > 0 ? settings.TimingChannels : DefaultChannels(settings, language);
        Channels = new System.Collections.ObjectModel.ObservableCollection<TimingChannelMapping>(source.Select(Clone));
        var sectorSource = settings.SectorDefinitions.Count > 0
            ? settings.SectorDefinitions
            : DefaultSectors();
        Sectors = new System.Collections.ObjectModel.ObservableCollection<SectorDefinition>(sectorSource.Select(Clone));
        // Bindings in the XAML resolve against this window's properties, which must already be set
        // at this point.
        DataContext = this;
        Localization.Apply(this, language);
    }

    public System.Collections.ObjectModel.ObservableCollection<TimingChannelMapping> Channels { get; }
    public System.Collections.ObjectModel.ObservableCollection<SectorDefinition> Sectors { get; }
    public IReadOnlyList<StopwatchChoice> StopwatchChoices { get; }
    /// <summary>
    /// Holds 31 entries: the three named channels, B01 to B20 (the format pads single digits, so 1
    /// becomes B01), then "1" to "8".
    /// </summary>
    public IReadOnlyList<string> ChannelChoices { get; } = new[] { "STA", "BOX", "MAN" }
        .Concat(Enumerable.Range(1, 20).Select(x => $"B{x:00}"))
        .Concat(new[] { "1", "2", "3", "4", "5", "6", "7", "8" })
        .ToArray();
    public IReadOnlyList<RoleChoice> RoleChoices { get; }

    /// <summary>
    /// Builds one enabled lap channel per enabled stopwatch in number order, then appends five
    /// disabled extra loops.
    /// </summary>
    private static IEnumerable<TimingChannelMapping> DefaultChannels(AppSettings settings, string language)
    {
        var stopwatches = settings.Stopwatches
            .Where(x => x.Enabled)
            .OrderBy(x => x.Number)
            .ToList();
        if (stopwatches.Count == 0)
        {
            // With no stopwatch enabled, this still yields one lap channel, using the first
            // configured stopwatch or a new stopwatch number 1.
            stopwatches.Add(settings.Stopwatches.FirstOrDefault() ?? new StopwatchSettings { Number = 1 });
        }

        // The stopwatch suffix is added to the name only when there are two or more stopwatches.
        // MyWer serial or TCP connections default to channel "1", all others to "STA".
        var channels = stopwatches.Select(stopwatch => new TimingChannelMapping
        {
            Name = stopwatches.Count == 1 ? Localization.T("Boucle départ / arrivée", language) : $"{Localization.T("Boucle départ / arrivée", language)} - {Localization.T("Chronomètre", language)} {stopwatch.Number}",
            StopwatchNumber = stopwatch.Number,
            Channel = stopwatch.Connection is ConnectionKind.MyWerSerial or ConnectionKind.MyWerTcp ? "1" : "STA",
            Role = TimingChannelRole.Lap,
            Enabled = true
        }).ToList();
        // These extras have no stopwatch and start disabled, so Save accepts them until a user
        // enables one without choosing a stopwatch.
        channels.AddRange(new[]
        {
            new TimingChannelMapping { Name = Localization.T("Boucle entrée stands", language), Channel = "STA", Role = TimingChannelRole.PitEntry, Enabled = false },
            new TimingChannelMapping { Name = Localization.T("Boucle sortie stands", language), Channel = "STA", Role = TimingChannelRole.PitExit, Enabled = false },
            new TimingChannelMapping { Name = Localization.T("Boucle joker", language), Channel = "STA", Role = TimingChannelRole.Auxiliary, Enabled = false },
            new TimingChannelMapping { Name = Localization.T("Boucle arrivée secours", language), Channel = "STA", Role = TimingChannelRole.Lap, Enabled = false },
            new TimingChannelMapping { Name = Localization.T("Boucle entrée stands secours", language), Channel = "STA", Role = TimingChannelRole.PitEntry, Enabled = false }
        });
        return channels;
    }

    private static IEnumerable<SectorDefinition> DefaultSectors()
    {
        // Eight disabled sectors, S1 to S8, with STA at both ends and no stopwatch numbers.
        return Enumerable.Range(1, 8).Select(x => new SectorDefinition
        {
            Name = $"S{x}",
            StartChannel = "STA",
            EndChannel = "STA",
            Enabled = false
        });
    }

    /// <summary>
    /// Clone is used both when loading and when saving, so the window and settings never share
    /// instances.
    /// </summary>
    private static TimingChannelMapping Clone(TimingChannelMapping x) => new()
    {
        Name = x.Name,
        StopwatchNumber = x.StopwatchNumber,
        Channel = x.Channel,
        Role = x.Role,
        Enabled = x.Enabled
    };

    private static SectorDefinition Clone(SectorDefinition x) => new()
    {
        Name = x.Name,
        StartStopwatchNumber = x.StartStopwatchNumber,
        StartChannel = x.StartChannel,
        EndStopwatchNumber = x.EndStopwatchNumber,
        EndChannel = x.EndChannel,
        Enabled = x.Enabled
    };

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits any cell still being edited into the bound objects, so the checks below see the
        // latest values.
        ChannelsGrid.CommitEdit();
        SectorsGrid.CommitEdit();
        var language = _settings.Language;
        if (Channels.Any(x => x.Enabled && (!x.StopwatchNumber.HasValue || string.IsNullOrWhiteSpace(x.Channel))))
        {
            LocalizedDialog.Show(
                Localization.T("Chaque canal actif doit avoir un chronomètre et un canal.", language),
                Localization.T("Canaux de chronométrage", language),
                language,
                this);
            return;
        }
        var sectors = Sectors.Where(x => x.Enabled).ToList();
        // Also rejects duplicate names among enabled sectors after trimming, ignoring case, so
        // "S1" and " s1 " conflict. Both faults share one message.
        if (sectors.Any(x => string.IsNullOrWhiteSpace(x.Name) || !x.StartStopwatchNumber.HasValue ||
                             !x.EndStopwatchNumber.HasValue || string.IsNullOrWhiteSpace(x.StartChannel) ||
                             string.IsNullOrWhiteSpace(x.EndChannel))
            || sectors.GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
        {
            LocalizedDialog.Show(
                Localization.T("Chaque secteur actif doit avoir un chronomètre et un canal de début et de fin.", language),
                Localization.T("Canaux de chronométrage", language),
                language,
                this);
            return;
        }
        var entries = Channels.Where(x => x.Enabled && x.Role == TimingChannelRole.PitEntry).ToList();
        var exits = Channels.Where(x => x.Enabled && x.Role == TimingChannelRole.PitExit).ToList();
        // An entry and an exit conflict when they share a stopwatch and their normalized channels
        // match, for example "MCI330-B01" and "b01".
        if (entries.Any(entry => exits.Any(exit =>
                entry.StopwatchNumber == exit.StopwatchNumber &&
                string.Equals(NormalizeChannel(entry.Channel), NormalizeChannel(exit.Channel),
                    StringComparison.OrdinalIgnoreCase))))
        {
            LocalizedDialog.Show(
                Localization.T("Les canaux d'entrée et de sortie des stands doivent être différents.", language),
                Localization.T("Canaux de chronométrage", language),
                language,
                this);
            return;
        }
        // Fresh clones are stored, so later edits in this window cannot change the saved lists.
        _settings.TimingChannels = Channels.Select(Clone).ToList();
        _settings.SectorDefinitions = Sectors.Select(Clone).ToList();
        // Setting DialogResult to true closes a window shown with ShowDialog and reports success
        // to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Trims the value and drops a leading "MCI330-" of seven characters in any case. It is only
    /// called on enabled channels, which the first check guarantees are not blank.
    /// </summary>
    private static string NormalizeChannel(string value)
    {
        return value.Trim().StartsWith("MCI330-", StringComparison.OrdinalIgnoreCase)
            ? value.Trim()[7..]
            : value.Trim();
    }

    /// <summary>
    /// Combo box items that pair the bound value with its localized label.
    /// </summary>
    public sealed record StopwatchChoice(int? Number, string Label);

    public sealed record RoleChoice(TimingChannelRole Role, string Label);
}
