using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace Peldevik.Timing;

/// <summary>
/// Provides methods for constructing and parsing MyWER protocol commands and frames for communication with MyWER
/// timing systems.
/// </summary>
/// <remarks>This static class implements the binary framing, validation, and parsing logic required to interact
/// with MyWER timing systems. It supports both big-endian and little-endian device conventions, and includes helpers for
/// building clock synchronization and control commands, as well as parsing and validating MyWER frames. The class is intended for use in
/// timing, race control, and telemetry applications that require direct communication with MyWER devices. All methods
/// are stateless and thread-safe.</remarks>
public static class MyWerProtocol
{
    private static readonly IReadOnlyDictionary<byte, int> FrameLengths = new Dictionary<byte, int>
    {
        [0x50] = 32, [0x51] = 27, [0x53] = 13, [0x83] = 10, [0x85] = 19, [0x87] = 10, [0x93] = 10, [0xB4] = 10
    };

    public static byte[] BuildClockRequest(byte readerId = 1) => BuildCommand(0x05, readerId);
    public static byte[] BuildReset(byte readerId = 1) => BuildCommand(0x07, readerId);
    /// <summary>
    /// Creates a command packet to set the specified reader to manual passing mode.
    /// </summary>
    /// <remarks>Use this method when you need to switch a reader to manual passing mode in systems that
    /// support reader-based passing configurations.</remarks>
    /// <param name="readerId">The identifier of the reader to which the manual passing command will be sent. The default value is 1.</param>
    /// <returns>A byte array containing the formatted manual passing command for the specified reader.</returns>
    public static byte[] BuildManualPassing(byte readerId = 1) => BuildCommand(0x34, readerId);

    /// <summary>
    /// Sets the reader's clock to the target date and whole second, in the clock frame's field
    /// order. Command 0x06 is free: 0x03, 0x05, 0x07, 0x13 and 0x34 are taken (their replies are
    /// the command plus 0x80).
    /// </summary>
    public static byte[] BuildClockSet(DateTime target, byte readerId = 1) => BuildCommand(0x06, readerId,
        [(byte)(target.Year - 2000), (byte)target.Month, (byte)target.Day, (byte)target.Hour, (byte)target.Minute, (byte)target.Second]);

    /// <summary>
    /// Constructs a MyWER command frame from the specified parameters.
    /// </summary>
    public static byte[] BuildCommand(byte command, byte readerId = 1, ReadOnlySpan<byte> parameters = default)
    {
        // Layout is 3 header bytes, parameters, a 4-byte checksum, then CR LF; with no parameters
        // the frame is 9 bytes, the minimum TryValidate accepts.
        var frame = new byte[3 + parameters.Length + 4 + 2];
        frame[0] = 0x00; frame[1] = command; frame[2] = readerId;
        parameters.CopyTo(frame.AsSpan(3));
        uint checksum = 0;
        // The sum covers the header and parameters only. For command 0x05 to reader 1 the sum is
        // 6, and 6 is stored.
        for (var i = 0; i < 3 + parameters.Length; i++) checksum += frame[i];
        // The outgoing checksum is the plain byte sum, as TryValidate expects, always little-endian.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(3 + parameters.Length, 4), checksum);
        frame[^2] = 0x0D; frame[^1] = 0x0A;
        return frame;
    }

    /// <summary>
    /// Encodes a binary MyWER frame using Base64 encoding and wraps it in curly braces for transmission over Ethernet.
    /// </summary>
    /// <remarks>The returned string is suitable for direct transmission in MyWER communication protocols
    /// that require Base64-encoded data enclosed in curly braces. This method does not modify the input
    /// frame.</remarks>
    /// <param name="frame">A read-only span of bytes representing the binary frame to encode. The span must contain the complete MyWER frame
    /// data.</param>
    /// <returns>A string containing the Base64 representation of the input frame, enclosed in curly braces.</returns>
    public static string WrapEthernet(ReadOnlySpan<byte> frame) => "{" + Convert.ToBase64String(frame) + "}";

    /// <summary>
    /// Attempts to extract a valid MyWER frame from the specified buffer, removing any leading invalid bytes as
    /// necessary.
    /// </summary>
    /// <remarks>This method is typically used to process streaming or partial data buffers, extracting
    /// complete frames as they become available. Invalid leading bytes are discarded until a valid frame is found or the
    /// buffer is exhausted.</remarks>
    /// <param name="buffer">The list of bytes containing the data to be searched for a frame. The method removes leading invalid bytes from
    /// the buffer until a valid frame is found or the buffer is exhausted.</param>
    /// <param name="frame">When this method returns, contains the extracted frame as an array of bytes if a valid frame was found; otherwise,
    /// contains an empty array.</param>
    /// <returns>true if a valid frame is found and extracted; otherwise, false.</returns>
    public static bool TryTakeFrame(List<byte> buffer, out byte[] frame)
    {
        frame = [];
        while (buffer.Count >= 2)
        {
            // Every frame starts with 0x00 followed by a known command byte; anything else is
            // skipped one byte at a time until a plausible header is found.
            if (buffer[0] != 0 || !FrameLengths.TryGetValue(buffer[1], out var length)) { buffer.RemoveAt(0); continue; }
            // A known header with too few bytes is kept for the next call rather than discarded,
            // so partial reads accumulate.
            if (buffer.Count < length) return false;
            var candidate = buffer.GetRange(0, length).ToArray();
            // A header-shaped prefix that fails the checksum drops only its first byte, so a real
            // frame starting inside it is still found.
            if (!TryValidate(candidate, out _)) { buffer.RemoveAt(0); continue; }
            buffer.RemoveRange(0, length);
            frame = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Takes one "{…}" frame (WrapEthernet's form) from the TCP text stream. Text outside braces is
    /// noise and dropped; a frame still missing its closing brace stays for the next read.
    /// </summary>
    public static bool TryTakeFrame(StringBuilder buffer, out string frame)
    {
        frame = "";
        var text = buffer.ToString();
        var end = text.IndexOf('}');
        while (end >= 0)
        {
            var start = text.LastIndexOf('{', end);
            if (start >= 0)
            {
                frame = text[start..(end + 1)];
                buffer.Remove(0, end + 1);
                return true;
            }
            end = text.IndexOf('}', end + 1);
        }
        var partial = text.LastIndexOf('{');
        buffer.Remove(0, partial < 0 ? text.Length : partial);
        return false;
    }

    /// <summary>
    /// The frame bytes carried as Base64 inside the braces of an Ethernet frame.
    /// </summary>
    public static byte[] StripEthernet(string frame)
    {
        try { return Convert.FromBase64String(frame.Trim().TrimStart('{').TrimEnd('}')); }
        catch (FormatException) { throw new FormatException("MyWER Base64 invalide: " + frame); }
    }

    /// <summary>
    /// Attempts to validate the structure and checksum of a MyWER protocol frame.
    /// </summary>
    /// <remarks>This method checks frame delimiters, length, and checksum to determine if the frame is a
    /// well-formed MyWER protocol frame. The endianness of the checksum is reported via the littleEndian output
    /// parameter.</remarks>
    /// <param name="frame">A read-only span of bytes representing the complete MyWER frame to validate. The span must include all frame
    /// delimiters and the checksum.</param>
    /// <param name="littleEndian">When this method returns, contains true if the frame uses little-endian byte order for its checksum; otherwise,
    /// false. This value is only set if the frame is valid.</param>
    /// <returns>true if the frame is a valid MyWER frame with a correct checksum; otherwise, false.</returns>
    public static bool TryValidate(ReadOnlySpan<byte> frame, out bool littleEndian)
    {
        littleEndian = true;
        // Nine bytes is the shortest frame: a 3-byte header, a 4-byte checksum and CR LF.
        if (frame.Length < 9 || frame[0] != 0 || frame[^2] != 0x0D || frame[^1] != 0x0A) return false;
        // The length must equal the table entry for the command, so unknown commands are always
        // rejected.
        if (!FrameLengths.TryGetValue(frame[1], out var length) || length != frame.Length) return false;
        // The checksum occupies the four bytes just before the trailing CR LF.
        var checksumOffset = frame.Length - 6;
        uint sum = 0;
        for (var i = 0; i < checksumOffset; i++) sum += frame[i];
        var expectedBytes = frame.Slice(checksumOffset, 4);
        // Devices may send either byte order; little-endian is tried first and reported through
        // littleEndian.
        if (BinaryPrimitives.ReadUInt32LittleEndian(expectedBytes) == sum) return true;
        littleEndian = false;
        // A sum that matches neither order rejects the frame; littleEndian stays false in that
        // case.
        return BinaryPrimitives.ReadUInt32BigEndian(expectedBytes) == sum;
    }

    /// <summary>
    /// Attempts to parse a Passing event from a raw MyWER protocol frame.
    /// </summary>
    /// <remarks>If the frame is invalid, has an incorrect length, or does not represent a passing event, the
    /// method returns false and the passing parameter is set to null. The parser determines byte order based on frame
    /// validation.</remarks>
    /// <param name="frame">The raw protocol frame to parse, represented as a read-only span of bytes. The frame must conform to the MyWER
    /// specification for passing events.</param>
    /// <param name="receivedAt">The timestamp indicating when the frame was received. This value is used if the frame does not contain a valid
    /// timestamp.</param>
    /// <param name="passing">When this method returns true, contains the parsed Passing object. If parsing fails, this parameter is set to
    /// null.</param>
    /// <returns>true if the frame is successfully parsed as a Passing event; otherwise, false.</returns>
    public static bool TryParsePassing(ReadOnlySpan<byte> frame, DateTimeOffset receivedAt, out Passing? passing)
    {
        passing = null;
        // Length and command are checked before validation, so only 32-byte 0x50 frames can
        // produce a Passing.
        if (frame.Length != 32 || frame[1] != 0x50 || !TryValidate(frame, out var littleEndian)) return false;
        var timestamp = receivedAt;
        try
        {
            // Date fields are year offset from 2000, month, day, hour, minute, second, with
            // milliseconds added from offset 17, in local time.
            var local = new DateTime(2000 + frame[3], frame[4], frame[5], frame[6], frame[7], frame[8],
                DateTimeKind.Local).AddMilliseconds(ReadUInt32(frame, 17, littleEndian));
            timestamp = new DateTimeOffset(local);
        }
        catch (ArgumentOutOfRangeException) { }
        // Numbers are zero-padded to at least six digits, for example 4521 becomes "004521".
        var transponder = ReadUInt32(frame, 13, littleEndian).ToString().PadLeft(6, '0');
        // The two bytes at offset 21 are the signal level, passed on as Power, with Hits fixed at 0.
        var reportedSignal = ReadUInt16(frame, 21, littleEndian);
        // Only the lowest bit of byte 23 is read; it drives both Battery and BatteryLabel.
        var lowBattery = (frame[23] & 0x01) != 0;
        passing = new Passing(
            Loop: $"MCI330-{frame[2]}", Transponder: transponder, Timestamp: timestamp,
            Power: reportedSignal, Hits: 0,
            Battery: lowBattery ? 3 : 0, Raw: Convert.ToHexString(frame),
            BatteryLabel: lowBattery ? "LOW" : "OK", 1);
        return true;
    }

    /// <summary>
    /// Attempts to parse a MyWER protocol clock frame and extract the reader ID and decoder time.
    /// </summary>
    /// <param name="readerId">When this method returns, contains the reader ID extracted from the frame if parsing succeeds; otherwise,
    /// contains 0.</param>
    /// <param name="decoderTime">When this method returns, contains the decoder time extracted from the frame if parsing succeeds; otherwise,
    /// contains the default value of DateTime.</param>
    /// <returns>true if the frame is a valid MyWER clock frame and both reader ID and decoder time are successfully parsed;
    /// otherwise, false.</returns>
    public static bool TryParseClock(ReadOnlySpan<byte> frame, out byte readerId, out DateTime decoderTime)
    {
        readerId = 0; decoderTime = default;
        if (frame.Length != 19 || frame[1] != 0x85 || !TryValidate(frame, out var littleEndian)) return false;
        try
        {
            readerId = frame[2];
            var milliseconds = ReadUInt32(frame, 9, littleEndian);
            // A millisecond value above 999 would roll into the next second, so the frame is
            // rejected.
            if (milliseconds > 999) return false;
            decoderTime = new DateTime(2000 + frame[3], frame[4], frame[5], frame[6], frame[7], frame[8],
                DateTimeKind.Local).AddMilliseconds(milliseconds);
            return true;
        }
        catch (ArgumentOutOfRangeException) { readerId = 0; decoderTime = default; return false; }
    }

    /// <summary>
    /// Offsets are absolute within the frame; the byte order comes from the order that matched
    /// during validation.
    /// </summary>
    private static uint ReadUInt32(ReadOnlySpan<byte> frame, int offset, bool littleEndian) => littleEndian
        ? BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(offset, 4))
        : BinaryPrimitives.ReadUInt32BigEndian(frame.Slice(offset, 4));

    private static ushort ReadUInt16(ReadOnlySpan<byte> frame, int offset, bool littleEndian) => littleEndian
        ? BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(offset, 2))
        : BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(offset, 2));

    public static string Describe(ReadOnlySpan<byte> frame)
    {
        // Invalid frames are still described, in hex, so they show up in logs.
        if (!TryValidate(frame, out var littleEndian)) return "MyWER trame invalide: " + Convert.ToHexString(frame);
        var endian = littleEndian ? "LE" : "BE";
        return frame[1] switch
        {
            0x50 => $"MyWER passage ({endian}) {Convert.ToHexString(frame)}",
            0x51 => $"MyWER statut lecteur #{frame[2]} ({endian}) {Convert.ToHexString(frame)}",
            0x53 => $"MyWER transpondeur présent ({endian}) {Convert.ToHexString(frame)}",
            0x85 => $"MyWER date/heure lecteur #{frame[2]} ({endian}) {Convert.ToHexString(frame)}",
            _ => $"MyWER réponse {frame[1]} lecteur #{frame[2]} ({endian}) {Convert.ToHexString(frame)}"
        };
    }
}
