/*
 * Immutable record of one decoder passing; StopwatchNumber defaults to 1 and BatteryLabel to null.
 */
namespace Peldevik.Timing;

public sealed record Passing(
    string Loop,
    string Transponder,
    DateTimeOffset Timestamp,
    int Power,
    int Hits,
    int Battery,
    string Raw,
    string? BatteryLabel = null,
    int StopwatchNumber = 1);
