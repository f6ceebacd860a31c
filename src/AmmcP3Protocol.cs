/*
 * Turns a raw byte stream from a timing decoder into passing records. AmmcP3FrameReader is fed
 * arbitrary chunks and keeps its state between calls, so it joins frames split across reads and
 * returns each complete frame with its start, end and escape bytes left in place. AmmcP3Protocol
 * hands a frame, hex-encoded, to a native library that returns JSON, then parses that JSON into
 * Passing values and skips anything that is not a usable passing. EnsureAvailable makes a first
 * native call so that a missing library shows up there rather than on the first real frame.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Peldevik.Timing;

internal sealed class AmmcP3FrameReader
{
    private const byte Escape = 0x8D;
    private const byte StartOfRecord = 0x8E;
    private const byte EndOfRecord = 0x8F;
    private const int MaximumFrameLength = 64 * 1024;
    /// <summary>
    /// _frame holds the frame in progress, beginning with its start byte; it, _insideFrame and
    /// _escaped all carry over between Feed calls, so a frame or an escape pair split across two
    /// chunks is still joined.
    /// </summary>
    private readonly List<byte> _frame = [];
    private bool _insideFrame;
    private bool _escaped;

    /// <summary>
    /// Returns the frames completed within this chunk, possibly none, and a partial frame at the
    /// end stays buffered for the next call. Example: 8E 01 8D 8F 02 8F yields one six-byte frame,
    /// because the 8F right after 8D is escaped and only the last 8F ends it.
    /// </summary>
    public IReadOnlyList<byte[]> Feed(ReadOnlySpan<byte> bytes)
    {
        var frames = new List<byte[]>();
        foreach (var value in bytes)
        {
            // Bytes outside a frame, including noise before the first start byte, are dropped.
            if (!_insideFrame)
            {
                if (value == StartOfRecord)
                    StartFrame();
                continue;
            }
            // An unescaped start byte supersedes an interrupted frame instead of joining
            // a future frame across one lost boundary.
            if (!_escaped && value == StartOfRecord)
            {
                StartFrame();
                continue;
            }

            // The byte is stored before the escape test, so escape bytes remain in the emitted
            // frame.
            _frame.Add(value);
            // A frame that grows past 64 KiB is discarded whole and the reader waits for the next
            // start byte, so a lost end byte cannot grow the buffer without limit. Testing
            // _escaped before Escape and EndOfRecord makes the byte after an escape plain data,
            // even when it is 8D or 8F.
            if (_frame.Count > MaximumFrameLength)
                Reset();
            else if (_escaped)
                _escaped = false;
            else if (value == Escape)
                _escaped = true;
            else if (value == EndOfRecord)
            {
                // A copy is emitted because _frame is cleared and reused right after.
                frames.Add([.. _frame]);
                Reset();
            }
        }
        return frames;
    }

    /// <summary>
    /// Drops any partial frame and begins a new one holding only the start byte.
    /// </summary>
    private void StartFrame()
    {
        _frame.Clear();
        _frame.Add(StartOfRecord);
        _insideFrame = true;
        _escaped = false;
    }

    /// <summary>
    /// Leaves the reader outside any frame, so bytes are ignored until the next start byte.
    /// </summary>
    private void Reset()
    {
        _frame.Clear();
        _insideFrame = false;
        _escaped = false;
    }
}

internal static class AmmcP3Protocol
{
    private const string LibraryName = "ammc";
    /// <summary>
    /// Fixed hex-encoded frame used only by EnsureAvailable; its conversion result is discarded.
    /// </summary>
    private const string AvailabilityProbe =
        "8e023300e5630000010001047a00000003041fd855000408589514394cd8040005026d0006025000080200008104501304008f";

    /// <summary>
    /// The native side takes the frame as a UTF-8 hex string and returns a pointer to a string,
    /// which ConvertFrameToJson releases through p3_free_string.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "p3_to_json", ExactSpelling = true)]
    private static extern nint NativeP3ToJson(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string message);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "p3_free_string", ExactSpelling = true)]
    private static extern void NativeFreeString(nint pointer);

    /// <summary>
    /// A DllImport library loads on its first call, so a missing or unloadable library throws here.
    /// The environment variable is set before that first call.
    /// </summary>
    public static void EnsureAvailable()
    {
        // Keeps the native library from uploading telemetry.
        Environment.SetEnvironmentVariable("AMMC_SKIP_TELEMETRY_UPLOAD", "true", EnvironmentVariableTarget.Process);
        // Converting a known frame forces the native library to load.
        ConvertFrameToJson(Convert.FromHexString(AvailabilityProbe));
    }

    /// <summary>
    /// Returns the parsed passings and, through json, the native output they came from, which may
    /// be "[]".
    /// </summary>
    public static IReadOnlyList<Passing> DecodeFrame(
        ReadOnlySpan<byte> frame,
        DateTimeOffset receivedAt,
        out string json)
    {
        json = ConvertFrameToJson(frame);
        return ParsePassingsJson(json, receivedAt);
    }

    /// <summary>
    /// Empty input and a null pointer both give "[]", which parses to no passings. The string is
    /// copied into managed memory before the finally block frees the native buffer, so the pointer
    /// is never read after release.
    /// </summary>
    internal static string ConvertFrameToJson(ReadOnlySpan<byte> frame)
    {
        if (frame.IsEmpty)
            return "[]";

        var pointer = NativeP3ToJson(Convert.ToHexString(frame));
        if (pointer == 0)
            return "[]";

        try
        {
            return Marshal.PtrToStringUTF8(pointer) ?? "[]";
        }
        finally
        {
            NativeFreeString(pointer);
        }
    }

    /// <summary>
    /// Accepts either an array of messages or a single message object; blank input and malformed
    /// JSON give an empty list instead of throwing.
    /// </summary>
    internal static IReadOnlyList<Passing> ParsePassingsJson(
        string json,
        DateTimeOffset receivedAt)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            using var document = JsonDocument.Parse(json);
            var passings = new List<Passing>();
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in document.RootElement.EnumerateArray())
                    AddPassing(item, receivedAt, passings);
            }
            else
            {
                AddPassing(document.RootElement, receivedAt, passings);
            }
            return passings;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Adds nothing unless the element is an object whose msg equals PASSING in any letter case and
    /// whose transponder reads as a non-empty id. The rtc_time string becomes the passing time when
    /// it parses, otherwise receivedAt is used. Missing strength or hits become 0, a true
    /// low_battery is stored as 3 and anything else as 0, and the message's raw JSON is kept with
    /// the passing.
    /// </summary>
    private static void AddPassing(
        JsonElement message,
        DateTimeOffset receivedAt,
        ICollection<Passing> passings)
    {
        if (message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("msg", out var type)
            || !string.Equals(type.GetString(), "PASSING", StringComparison.OrdinalIgnoreCase)
            || !message.TryGetProperty("transponder", out var transponderValue)
            || !TryReadTransponder(transponderValue, out var transponder))
        {
            return;
        }

        var observedAt = receivedAt;
        if (message.TryGetProperty("rtc_time", out var rtcTime)
            && rtcTime.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(
                NormalizeFractionDigits(rtcTime.GetString() ?? ""),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var parsedTime))
        {
            observedAt = parsedTime;
        }

        var strength = message.TryGetProperty("strength", out var strengthValue)
            ? ReadInt32(strengthValue)
            : 0;
        var hits = message.TryGetProperty("hits", out var hitsValue) ? ReadInt32(hitsValue) : 0;
        var lowBattery = message.TryGetProperty("low_battery", out var batteryValue)
            && ReadBoolean(batteryValue);

        passings.Add(new Passing(
            "STA",
            transponder,
            observedAt,
            strength,
            hits,
            lowBattery ? 3 : 0,
            message.GetRawText(),
            StopwatchNumber: 1));
    }

    /// <summary>
    /// Strings are trimmed, and whole numbers are written with invariant digits. Negative and
    /// fractional numbers are refused: 4194304 gives "4194304", while -5 and 12.5 give false, as
    /// does every other JSON kind.
    /// </summary>
    private static bool TryReadTransponder(JsonElement value, out string transponder)
    {
        transponder = "";
        if (value.ValueKind == JsonValueKind.String)
        {
            transponder = value.GetString()?.Trim() ?? "";
            return transponder.Length > 0;
        }
        if (value.ValueKind != JsonValueKind.Number)
            return false;
        if (value.TryGetUInt64(out var unsigned))
            transponder = unsigned.ToString(CultureInfo.InvariantCulture);
        else if (value.TryGetInt64(out var signed) && signed >= 0)
            transponder = signed.ToString(CultureInfo.InvariantCulture);
        return transponder.Length > 0;
    }

    /// <summary>
    /// Integers that fit are returned as they are. Other numbers and numeric strings are rounded
    /// half away from zero and clamped, so 3.5 gives 4, "42.6" gives 43 and 1e12 gives
    /// int.MaxValue. Anything else, including an unparseable string, gives 0.
    /// </summary>
    private static int ReadInt32(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt32(out var integer))
                return integer;
            if (value.TryGetDouble(out var floating))
                return ClampRounded(floating);
        }
        else if (value.ValueKind == JsonValueKind.String
                 && double.TryParse(
                     value.GetString(),
                     NumberStyles.Float,
                     CultureInfo.InvariantCulture,
                     out var parsedDouble))
        {
            return ClampRounded(parsedDouble);
        }
        return 0;
    }

    private static int ClampRounded(double value)
    {
        // NaN maps to 0, and clamping comes before the cast because converting an out-of-range
        // double to int gives an unspecified value.
        if (double.IsNaN(value))
            return 0;
        if (value >= int.MaxValue)
            return int.MaxValue;
        if (value <= int.MinValue)
            return int.MinValue;
        return (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// True for JSON true, any non-zero number, the string "true" in any letter case, and "1".
    /// Everything else is false, including null and "0".
    /// </summary>
    private static bool ReadBoolean(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetDouble(out var number) && number != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var boolean)
                ? boolean
                : string.Equals(value.GetString(), "1", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Only the digits right after the first '.' are counted. Example: "12:00:00.123456789+02:00"
    /// has nine, so the two past the seventh are removed, giving "12:00:00.1234567+02:00".
    /// </summary>
    private static string NormalizeFractionDigits(string timestamp)
    {
        var separator = timestamp.IndexOf('.');
        if (separator < 0)
            return timestamp;

        int digitCount = 0;
        int index = separator + 1;
        while (index < timestamp.Length && char.IsAsciiDigit(timestamp[index]))
        {
            digitCount++;
            index++;
        }
        if (digitCount <= 7)
            return timestamp;

        // DateTimeOffset supports seven fractional-second digits. Trim only the
        // excess fraction and retain every mandatory UTC/offset designator.
        return timestamp.Remove(separator + 8, digitCount - 7);
    }
}
