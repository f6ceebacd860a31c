/*
 * Holds decoder command byte sequences and reads and writes the decoder's text passing line.
 * TryParse accepts a line only if it matches the fixed-width pattern and its four-digit checksum
 * equals the sum of the payload's character codes. It then builds a Passing whose date comes from
 * the receipt time. BuildSimulated writes lines in the same layout with a matching checksum, so
 * they pass TryParse. SetTime encodes a time of day as raw bytes.
 */
using System.Text.RegularExpressions;

namespace Peldevik.Timing;

public static partial class DecoderProtocol
{
    public static readonly byte[] Start = [0x1B, 0x07];
    public static readonly byte[] Stop = [0x1B, 0x13, 0x5C];
    public static readonly byte[] RepeatLast = [0x1B, 0x12];
    public static readonly byte[] Ack = [0x1B, 0x11];
    public static readonly byte[] Status = [0x1B, 0x05];

    /// <summary>
    /// Every field is fixed width. The fields are: the loop (STA, BOX, MAN, or B plus two digits),
    /// a six-digit transponder, time as hh:mm'ss"mmm, two-digit power and hits, battery 0 to 3, and
    /// a four-digit sum. A matching line is therefore always 38 characters.
    /// </summary>
    [GeneratedRegex(@"^<(?<loop>STA|BOX|MAN|B\d{2}) (?<tr>\d{6}) (?<h>\d{2}):(?<m>\d{2})'(?<s>\d{2})""(?<ms>\d{3}) (?<power>\d{2}) (?<hits>\d{2}) (?<battery>[0-3]) (?<sum>\d{4})>$", RegexOptions.CultureInvariant)]
    private static partial Regex PassingRegex();

    public static bool TryParse(string line, DateTimeOffset receivedAt, out Passing? passing)
    {
        passing = null;
        var match = PassingRegex().Match(line.Trim());
        if (!match.Success)
        {
            return false;
        }

        // Characters 1 to 32 run from just after the opening angle bracket through the space
        // before the checksum. Because the regex fixed the length, this slice is always in range.
        var payload = line.Trim()[1..33];
        var sum = payload.Sum(c => (int)c);
        if (sum != int.Parse(match.Groups["sum"].Value, System.Globalization.CultureInfo.InvariantCulture))
        {
            return false;
        }

        var decoderTime = new TimeSpan(
            int.Parse(match.Groups["h"].Value),
            int.Parse(match.Groups["m"].Value),
            int.Parse(match.Groups["s"].Value)) +
            TimeSpan.FromMilliseconds(int.Parse(match.Groups["ms"].Value));
        // The decoder sends only a time of day, so it is placed on the receipt date in the receipt
        // offset.
        var timestamp = new DateTimeOffset(receivedAt.Date + decoderTime, receivedAt.Offset);
        // A time more than 12 h ahead of receipt is taken to be from the previous day, e.g. 23:59
        // received at 00:01 moves back one day; one more than 12 h behind is from the next day,
        // e.g. 00:00:01 received at 23:59:59 moves forward one day.
        if (timestamp - receivedAt > TimeSpan.FromHours(12))
        {
            timestamp = timestamp.AddDays(-1);
        }
        else if (receivedAt - timestamp > TimeSpan.FromHours(12))
        {
            timestamp = timestamp.AddDays(1);
        }

        passing = new Passing(
            match.Groups["loop"].Value,
            match.Groups["tr"].Value,
            timestamp,
            int.Parse(match.Groups["power"].Value),
            int.Parse(match.Groups["hits"].Value),
            int.Parse(match.Groups["battery"].Value),
            line.Trim());
        return true;
    }

    /// <summary>
    /// Hour, minute and second are sent as binary values, not ASCII digits. Sub-second time and the
    /// date are not sent.
    /// </summary>
    public static byte[] SetTime(DateTimeOffset time) =>
    [
        0x1B,
        (byte)'H',
        (byte)time.Hour,
        (byte)time.Minute,
        (byte)time.Second,
        (byte)'t'
    ];

    public static string BuildSimulated(string transponder, DateTimeOffset at)
    {
        // Shorter numbers are zero-padded and longer ones keep their last six digits: "42" becomes
        // "000042" and "1234567" becomes "234567".
        var sixDigits = transponder.PadLeft(6, '0')[^6..];
        // The quoted colon is written literally rather than as the culture's time separator.
        // Power, hits and battery are fixed at 80, 12 and 0.
        var payload = $"STA {sixDigits} {at:HH':'mm}'{at:ss}\"{at.Millisecond:000} 80 12 0 ";
        var sum = payload.Sum(c => (int)c);
        // Thirty-two ASCII characters sum to at most 4064, so the sum always fits the four digits
        // the regex requires.
        return $"<{payload}{sum:0000}>";
    }
}
