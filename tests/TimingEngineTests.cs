/*
 * Drives TimingEngine with synthetic passings: each test starts a session, feeds passings in the
 * given order through ProcessAsync, and checks receptions, laps, standings, flags, snapshots or
 * the Vero frame. Times are seconds after one shared T0, so expected laps and gaps are differences
 * of those offsets in milliseconds. Finished work reaches the shared data folder, which lets a new
 * engine read it back.
 */
namespace Peldevik.Timing.Tests;

public class TimingEngineTests
{
    private static readonly DateTimeOffset T0 = DateTimeOffset.Now;

    /// <summary>
    /// Helper passings carry power 80, hits 10 and battery 0, on loop "STA" and stopwatch 1 unless
    /// given.
    /// </summary>
    private static Passing At(string transponder, double seconds, string loop = "STA", int stopwatch = 1) =>
        new(loop, transponder, T0.AddSeconds(seconds), 80, 10, 0, "raw", StopwatchNumber: stopwatch);

    private static async Task Feed(TimingEngine engine, params Passing[] passings)
    {
        // Passings are awaited one at a time, so feed order is processing order even when
        // timestamps go backwards.
        foreach (var passing in passings) await engine.ProcessAsync(passing);
    }

    private static TimingEngine Started(AppSettings? settings = null, ClassificationMode mode = ClassificationMode.BestLap,
        FinishMode finish = FinishMode.Temps, TimeSpan? duration = null, int targetLaps = 10, int extraLaps = 1,
        int minimumLap = 0, int minimumPit = 0, string[]? karts = null)
    {
        var engine = new TimingEngine(settings ?? new AppSettings());
        // The minimum lap and minimum pit are in milliseconds. An empty kart list is passed when
        // none is given.
        engine.StartSession("Test", finish, duration ?? TimeSpan.FromHours(1), targetLaps, extraLaps, null, mode, karts ?? [], minimumLap, 0, minimumPit);
        return engine;
    }

    [Fact]
    public async Task PassingsBecomeNumberedReceptionsLapsAndBestLapStandings()
    {
        var engine = Started();
        engine.Assign("000001", "Ann", "7", "Adulte");
        var accepted = new List<Passing>();
        engine.PassingAccepted += accepted.Add;

        // Ann laps 40 s then 35 s, best 35 000. 000002 laps 38 s then 42 s, best 38 000, gap 3
        // 000. The first crossing of each gives no lap, and an unassigned transponder shows its
        // number as driver.
        await Feed(engine, At("000001", 0), At("000002", 0), At("000001", 40), At("000002", 38), At("000001", 75), At("000002", 80));

        var receptions = engine.GetPassings();
        Assert.Equal([1, 2, 3, 4, 5, 6], receptions.Select(x => x.Number));
        Assert.Equal([null, null, 40_000, 38_000, 35_000, 42_000], receptions.Select(x => x.LapMilliseconds));
        Assert.Equal(6, accepted.Count);
        Assert.Equal([(1, "Ann", "7", "Adulte", 35_000L, 2, 0L, 35_000L), (2, "000002", "", "", 38_000L, 2, 3_000L, 42_000L)],
            engine.GetStandings().Select(x => (x.Position, x.Driver, x.Kart, x.Class, x.BestLapMilliseconds, x.Laps, x.GapMilliseconds, x.LastLapMilliseconds)));
        Assert.Equal([1, 2], engine.GetLaps(engine.CurrentSession!.Id).Where(x => x.Transponder == "000001").Select(x => x.LapNumber));
    }

    [Fact]
    public async Task RaceLapsRankByLapsThenByWhoCompletedFirstWithGapsAtTheSameLap()
    {
        var engine = Started(mode: ClassificationMode.RaceLaps);

        // A completes lap 2 at 80 and B at 81, a gap of 1 000. C has one lap, done at 45 against
        // A's first lap at 40, a gap of 5 000.
        await Feed(engine, At("A", 0), At("B", 0), At("C", 0), At("C", 45), At("B", 39), At("A", 40), At("A", 80), At("B", 81));

        Assert.Equal([("A", 2, 0L), ("B", 2, 1_000L), ("C", 1, 5_000L)],
            engine.GetStandings().Select(x => (x.Transponder, x.Laps, x.GapMilliseconds)));
    }

    [Fact]
    public async Task TooShortLapIsRejectedUntilValidatedAndThenStartsTheNextLap()
    {
        var engine = Started(minimumLap: 30_000);

        // The 10 s lap is under 30 s and is rejected, so the lap at 35 is measured from 0.
        // Validating reception 2 forces its 10 s lap. Reception 3 then measures 25 s from 10 and
        // becomes rejected, while an already valid reception cannot be validated.
        await Feed(engine, At("A", 0), At("A", 10), At("A", 35));
        var receptions = engine.GetPassings();
        Assert.True(receptions[1].IsRejected);
        Assert.Equal(35_000, receptions[2].LapMilliseconds);
        Assert.False(engine.ValidatePassing(3));

        Assert.True(engine.ValidatePassing(2));
        Assert.Equal((true, false, 10_000L), (receptions[1].IsForcedAccepted, receptions[1].IsRejected, receptions[1].LapMilliseconds!.Value));
        Assert.True(receptions[2].IsRejected);
        Assert.Equal([10_000], engine.GetLaps(engine.CurrentSession!.Id).Select(x => x.LapMilliseconds));
    }

    [Fact]
    public async Task OnlyAnEnabledLapChannelOfThePassingsStopwatchMakesLaps()
    {
        var settings = new AppSettings();
        settings.TimingChannels.Add(new TimingChannelMapping { StopwatchNumber = 2, Channel = "1", Role = TimingChannelRole.Lap });
        settings.TimingChannels.Add(new TimingChannelMapping { StopwatchNumber = 1, Channel = "sta", Role = TimingChannelRole.Lap, Enabled = false });
        var engine = Started(settings);

        // Only stopwatch 2's channel "1" makes laps, and it matches loop "MCI330-1" in either
        // case. The same loop on stopwatch 1 and the disabled STA give nothing, so the one lap
        // runs from 0 to 40.
        await Feed(engine, At("A", 0, "MCI330-1", 2), At("A", 20, "STA"), At("A", 30, "MCI330-1", 1), At("A", 40, "mci330-1", 2));

        Assert.Equal([null, null, null, 40_000], engine.GetPassings().Select(x => x.LapMilliseconds));
        Assert.Equal(1, engine.ExpectedFinishers);
    }

    [Fact]
    public async Task SectorRunsFromItsStartPointToItsEndPointAndJoinsTheLap()
    {
        var settings = new AppSettings();
        settings.TimingChannels.Add(new TimingChannelMapping { StopwatchNumber = 1, Channel = "STA", Role = TimingChannelRole.Lap });
        settings.SectorDefinitions.Add(new SectorDefinition { Name = "S1", StartStopwatchNumber = 1, StartChannel = "B01", EndStopwatchNumber = 2, EndChannel = "B02" });
        var engine = Started(settings);

        // B02 at 12 arrives before any B01 start and gives no sector. B01 at 10, fed late, starts
        // it and B02 at 25 ends it: 15 000, attached to the lap from 0 to 40.
        await Feed(engine, At("A", 0), At("A", 12, "B02", 2), At("A", 10, "B01"), At("A", 25, "B02", 2), At("A", 40));

        var receptions = engine.GetPassings();
        Assert.Null(receptions[1].SectorMilliseconds);
        Assert.Equal(("S1", 15_000L), (receptions[3].SectorName, receptions[3].SectorMilliseconds!.Value));
        Assert.Equal(15_000, engine.GetLaps(engine.CurrentSession!.Id).Single().SectorMilliseconds!["S1"]);
        Assert.Equal(15_000, engine.GetStandings().Single().SectorMilliseconds!["S1"]);
        Assert.Equal(["S1"], engine.Snapshot().SectorNames);
    }

    [Fact]
    public async Task PitStopsShorterThanTheMinimumStayVisibleButDoNotCount()
    {
        var settings = new AppSettings();
        settings.TimingChannels.Add(new TimingChannelMapping { Channel = "STA", Role = TimingChannelRole.Lap });
        settings.TimingChannels.Add(new TimingChannelMapping { Channel = "BOX", Role = TimingChannelRole.PitEntry });
        Assert.False(new TimingEngine(settings).HasPitStopTiming);
        settings.TimingChannels.Add(new TimingChannelMapping { Channel = "B01", Role = TimingChannelRole.PitExit });
        var engine = Started(settings, minimumPit: 20_000);

        // The stop from 30 to 55 lasts 25 s and counts. The one from 120 to 130 lasts 10 s, is
        // shown but is below the 20 s minimum. The STA crossings at 0 and 90 make a single lap.
        await Feed(engine, At("A", 0), At("A", 30, "BOX"), At("A", 55, "B01"), At("A", 90), At("A", 120, "BOX"), At("A", 130, "B01"));

        Assert.True(engine.HasPitStopTiming);
        Assert.Equal([null, null, 25_000, null, null, 10_000], engine.GetPassings().Select(x => x.PitStopDurationMilliseconds));
        var standing = engine.GetStandings().Single();
        Assert.Equal((1, 25_000L, 1), (standing.PitStops, standing.PitTimeMilliseconds, standing.Laps));
    }

    [Fact]
    public async Task EachFinishModeSaysWhenToFinish()
    {
        Assert.False(Started(finish: FinishMode.Temps).ShouldAutoFinish());
        Assert.True(Started(finish: FinishMode.Temps, duration: TimeSpan.Zero).ShouldAutoFinish());

        var laps = Started(finish: FinishMode.Tours, targetLaps: 2);
        // Two target laps need three crossings. With zero duration and one extra lap, the crossing
        // at 1 only starts timing and the lap finished at 41 ends the session.
        await Feed(laps, At("A", 0), At("A", 40));
        Assert.False(laps.ShouldAutoFinish());
        await Feed(laps, At("A", 80));
        Assert.True(laps.ShouldAutoFinish());

        var timePlusLaps = Started(finish: FinishMode.TempsPlusTours, duration: TimeSpan.Zero, extraLaps: 1);
        await Feed(timePlusLaps, At("A", 1));
        Assert.False(timePlusLaps.ShouldAutoFinish());
        await Feed(timePlusLaps, At("A", 41));
        Assert.True(timePlusLaps.ShouldAutoFinish());
    }

    [Fact]
    public async Task UnderTheCheckeredFlagOnlyEachKartsFirstCrossingCounts()
    {
        var engine = Started(karts: ["A", "B"]);
        await Feed(engine, At("A", 0), At("B", 0), At("X", 1), At("A", 40));

        engine.SetFlag(RaceFlag.Checkered);
        Assert.Equal((2, 0), (engine.ExpectedFinishers, engine.CheckeredFinishers));
        // After the checkered flag, A's crossing at 80 counts as a 40 000 lap but the one at 120
        // gives no lap. B's crossing at 85 gives 85 000 and completes both expected karts, while X
        // is not in the kart list.
        await Feed(engine, At("A", 80), At("A", 120));
        Assert.Equal(1, engine.CheckeredFinishers);
        Assert.False(engine.HaveAllPassedCheckered());
        await Feed(engine, At("B", 85));

        Assert.True(engine.HaveAllPassedCheckered());
        Assert.Equal([40_000, 40_000, null, 85_000], engine.GetPassings().Where(x => x.Passing.Transponder == "A" || x.Passing.Transponder == "B").Skip(2).Select(x => x.LapMilliseconds));
        Assert.True(engine.Snapshot().ShowCheckeredAnimation);
    }

    [Fact]
    public async Task RedFlagFreezesTheClassificationUntilAnotherFlag()
    {
        var engine = Started();
        await Feed(engine, At("A", 0), At("A", 40));

        engine.SetFlag(RaceFlag.Red);
        // The 35 s lap is recorded but hidden from standings while red is shown. The flag itself
        // becomes a reception on loop "FLAG".
        await Feed(engine, At("A", 75));
        Assert.Equal(40_000, engine.GetStandings().Single().BestLapMilliseconds);
        var flag = engine.GetPassings().Single(x => x.Passing.Loop == "FLAG");
        Assert.Equal(("Drapeau rouge", RaceFlag.Red), (flag.Identity, flag.Flag));
        Assert.Equal("RED", engine.Snapshot().Flag);

        engine.SetFlag(RaceFlag.Yellow);
        Assert.Equal(35_000, engine.GetStandings().Single().BestLapMilliseconds);
    }

    [Fact]
    public async Task ResetErasesResultsAndRestartsTheCurrentSession()
    {
        var engine = Started();
        await Feed(engine, At("A", 0), At("A", 40));
        var first = engine.CurrentSession!;
        engine.EndSession();
        Assert.NotNull(first.EndedAt);
        engine.StartSession("Second", FinishMode.Temps, TimeSpan.FromHours(1), 10, 1, null, ClassificationMode.BestLap, [], 0, 0, 0);
        await Feed(engine, At("A", 50), At("A", 90));
        var second = engine.CurrentSession!;

        // Resetting an ended session clears only its laps. Resetting the current one also clears
        // receptions, keeps its id, restarts its clock and numbers new receptions from 1.
        engine.ResetSession(first.Id);
        Assert.Empty(engine.GetLaps(first.Id));
        Assert.Single(engine.GetLaps(second.Id));

        engine.ResetSession(second.Id);
        Assert.Empty(engine.GetLaps(second.Id));
        Assert.Empty(engine.GetPassings());
        Assert.Equal(second.Id, engine.CurrentSession!.Id);
        Assert.True(engine.CurrentSession.StartedAt > second.StartedAt);
        await Feed(engine, At("A", 100));
        Assert.Equal(1, engine.GetPassings().Single().Number);
    }

    [Fact]
    public async Task PeriodSnapshotKeepsEachDriversBestLapOverEverySession()
    {
        var engine = Started();
        engine.Assign("P1", "Period Driver", "3", "");
        await Feed(engine, At("P1", 0), At("P1", 50));
        engine.StartSession("Later", FinishMode.Temps, TimeSpan.FromHours(1), 10, 1, null, ClassificationMode.BestLap, [], 0, 0, 0);
        // Over the day, laps of 50, 45 and 55 s give best 45 000, three laps and last 55 000. The
        // current session alone has two.
        await Feed(engine, At("P1", 100), At("P1", 145), At("P1", 200));

        var row = engine.Snapshot(PeriodKind.Jour).Standings.Single(x => x.Driver == "Period Driver");

        Assert.Equal((45_000L, 3, 55_000L), (row.BestLapMilliseconds, row.Laps, row.LastLapMilliseconds));
        Assert.Equal(2, engine.Snapshot().Standings.Single().Laps);
    }

    [Fact]
    public async Task VeroFrameCarriesTheLapPositionAndGapsOfAKartWithADisplay()
    {
        var engine = Started(mode: ClassificationMode.RaceLaps);
        engine.Assign("A", "Ann", "7", "");
        engine.Assign("B", "Bob", "8", "");
        var vero = new VeroSettings { BaseId = 2, TransmitterId = 3 };
        vero.Assignments.Add(new VeroAssignment { Kart = " 7 ", ReceiverId = 44 });
        // B leads with two laps, and A is second with one 44 s lap (1 to 45). Kart " 7 " is
        // trimmed to match Ann's kart 7, giving receiver 44. A lapless first crossing and kart 8,
        // which has no display, give null.
        await Feed(engine, At("B", 0), At("A", 1), At("B", 40), At("B", 80), At("A", 45));

        Assert.Equal(VeroProtocol.Encode(2, 3, 44, 44_000, 2, 1, null, null, 1, 1), engine.BuildVeroFrame(At("A", 45), vero));
        Assert.Null(engine.BuildVeroFrame(At("A", 1), vero));
        Assert.Null(engine.BuildVeroFrame(At("B", 80), vero));
    }

    [Fact]
    public async Task FinishedWorkIsReadBackByANewEngine()
    {
        var engine = Started();
        await Feed(engine, At("A", 0), At("A", 40), At("A", 75));
        var id = engine.CurrentSession!.Id;
        engine.EndSession();

        var reloaded = new TimingEngine(new AppSettings());

        // Laps and standings of the ended session are read back by id. Receptions are not.
        Assert.Equal(engine.GetLaps(id), reloaded.GetLaps(id));
        Assert.Equal(35_000, reloaded.GetStandings(id, ClassificationMode.BestLap).Single().BestLapMilliseconds);
        Assert.Empty(reloaded.GetPassings());
    }
}
