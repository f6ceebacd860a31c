/*
 * Tests the decoder wire formats: a checksummed text line, binary MyWER frames sent raw or
 * Base64-wrapped in text, AMMC P3 JSON messages with a byte-level frame reader, and outgoing Vero
 * display frames with their acknowledgement. Each test builds input with the builders or by hand
 * and checks the decoded Passing or the exact bytes, so a layout or checksum change in a builder
 * has to be matched in its parser.
 */
using System.Buffers.Binary;

namespace Peldevik.Timing.Tests;

public class DecoderProtocolTests
{
    [Fact]
    public void SimulatedLineParsesBackAndABadChecksumIsRefused()
    {
        var at = new DateTimeOffset(2026, 5, 3, 14, 7, 9, 321, TimeSpan.FromHours(2));
        var line = DecoderProtocol.BuildSimulated("42", at);

        Assert.True(DecoderProtocol.TryParse(line, at, out var passing));
        // Record equality checks every field: loop "STA", the transponder padded to six digits
        // ("42" becomes "000042"), the same instant, power 80, hits 12, battery 0, and the raw
        // line kept last.
        Assert.Equal(new Passing("STA", "000042", at, 80, 12, 0, line), passing);

        // Changing one digit without recomputing the checksum must fail the parse and leave the
        // out value null.
        var tampered = line.Replace("000042", "000043");
        Assert.False(DecoderProtocol.TryParse(tampered, at, out passing));
        Assert.Null(passing);
    }

    [Fact]
    public void TimeMoreThanTwelveHoursAheadBelongsToThePreviousDay()
    {
        var received = new DateTimeOffset(2026, 5, 3, 0, 1, 0, TimeSpan.Zero);
        // The date comes from the reception time. 23:59:30 is almost 24 hours ahead of a 00:01
        // reception, more than twelve hours, so the parser places it on May 2.
        var line = DecoderProtocol.BuildSimulated("123456", new DateTimeOffset(2026, 5, 3, 23, 59, 30, 0, TimeSpan.Zero));

        Assert.True(DecoderProtocol.TryParse(line, received, out var passing));
        Assert.Equal(new DateTimeOffset(2026, 5, 2, 23, 59, 30, TimeSpan.Zero), passing!.Timestamp);
    }
}

public class MyWerProtocolTests
{
    /// <summary>
    /// Local kind, so new DateTimeOffset(At) below takes the machine's offset.
    /// </summary>
    private static readonly DateTime At = new(2026, 5, 3, 14, 7, 9, 321, DateTimeKind.Local);

    [Fact]
    public void FramesAreTakenFromNoiseAndAPartialFrameWaits()
    {
        var frame = MyWerFrames.Passing(4521, At);
        var buffer = new List<byte> { 0x55, 0x00, 0x99 };
        buffer.AddRange(frame[..20]);

        // The failed take still drops the three noise bytes, keeping only the partial frame so the
        // next read can finish it.
        Assert.False(MyWerProtocol.TryTakeFrame(buffer, out _));
        Assert.Equal(frame[..20], buffer);

        buffer.AddRange(frame[20..]);
        Assert.True(MyWerProtocol.TryTakeFrame(buffer, out var taken));
        Assert.Equal(frame, taken);
        Assert.Empty(buffer);
    }

    [Fact]
    public void EthernetFramesAreTakenFromTextAndInvalidBase64IsReported()
    {
        var frame = MyWerFrames.Clock(At);
        // Junk before the wrapped frame ("x}{bad{") and an unterminated "{QU" after it.
        var text = new System.Text.StringBuilder("x}{bad{" + MyWerProtocol.WrapEthernet(frame) + "}{QU");

        // The first take skips the junk and its content unwraps to the original bytes. The second
        // take finds only the open "{QU" and leaves it in the builder to wait for more text.
        Assert.True(MyWerProtocol.TryTakeFrame(text, out var wrapped));
        Assert.Equal(frame, MyWerProtocol.StripEthernet(wrapped));
        Assert.False(MyWerProtocol.TryTakeFrame(text, out _));
        Assert.Equal("{QU", text.ToString());
        Assert.StartsWith("MyWER Base64 invalide:", Assert.Throws<FormatException>(() => MyWerProtocol.StripEthernet("{@@}")).Message);
    }

    [Fact]
    public void ChecksumIsAcceptedInEitherByteOrderOnly()
    {
        // The out flag reports which byte order the checksum matched: little-endian by default,
        // big-endian when the frame is built with littleEndian false.
        Assert.True(MyWerProtocol.TryValidate(MyWerFrames.Passing(1, At), out var littleEndian));
        Assert.True(littleEndian);
        Assert.True(MyWerProtocol.TryValidate(MyWerFrames.Passing(1, At, littleEndian: false), out littleEndian));
        Assert.False(littleEndian);

        var broken = MyWerFrames.Passing(1, At);
        broken[13]++;
        Assert.False(MyWerProtocol.TryValidate(broken, out _));
    }

    [Fact]
    public void CommandsCarryThePlainByteSumOfHeaderAndParameters()
    {
        var clockSet = MyWerProtocol.BuildClockSet(At, readerId: 2);

        // Checksums of commands are read as little-endian uints: at offset 3 for the clock
        // request, at offset 9 for clock set, where they equal the plain sum of the first nine
        // bytes.
        Assert.Equal(6u, BinaryPrimitives.ReadUInt32LittleEndian(MyWerProtocol.BuildClockRequest().AsSpan(3)));
        Assert.Equal((uint)clockSet[..9].Sum(x => x), BinaryPrimitives.ReadUInt32LittleEndian(clockSet.AsSpan(9)));
    }

    [Fact]
    public void PassingFrameGivesReaderLoopPaddedTransponderSignalAndBattery()
    {
        var frame = MyWerFrames.Passing(4521, At, readerId: 2, signal: 9, lowBattery: true, littleEndian: false);

        Assert.True(MyWerProtocol.TryParsePassing(frame, DateTimeOffset.Now, out var passing));
        // Loop "MCI330-" plus reader id, transponder padded to "004521", time in local offset,
        // power 9 from the signal, hits 0, battery 3 for low battery, the frame as hex for raw,
        // and "LOW" last.
        Assert.Equal(new Passing("MCI330-2", "004521", new DateTimeOffset(At), 9, 0, 3, Convert.ToHexString(frame), "LOW"), passing);
        Assert.False(MyWerProtocol.TryParsePassing(MyWerFrames.Clock(At), DateTimeOffset.Now, out _));
    }

    [Fact]
    public void ClockFrameGivesReaderAndTimeAndRefusesMillisecondsPastASecond()
    {
        Assert.True(MyWerProtocol.TryParseClock(MyWerFrames.Clock(At, readerId: 3), out var readerId, out var time));
        Assert.Equal(3, readerId);
        Assert.Equal(At, time);

        // A millisecond field of 1000 is refused, not rolled over into the next second.
        Assert.False(MyWerProtocol.TryParseClock(MyWerFrames.Clock(At, milliseconds: 1000), out _, out _));
    }
}

public class AmmcP3ProtocolTests
{
    [Fact]
    public void PassingMessagesAreReadAndOtherMessagesSkipped()
    {
        var received = DateTimeOffset.Now;
        var json = """
            [{"msg":"STATUS","noise":12},
             {"msg":"PASSING","transponder":1234567,"rtc_time":"2026-05-03T12:00:01.123456789Z","strength":"81.6","hits":33,"low_battery":"1"},
             {"msg":"passing","transponder":" 42 ","hits":2.4}]
            """;

        var passings = AmmcP3Protocol.ParsePassingsJson(json, received);

        Assert.Equal(2, passings.Count);
        // The nanosecond fraction .123456789 is cut to 1234567 ticks, strength "81.6" becomes 82,
        // and low_battery "1" becomes battery 3. The loop defaults to "STA". The STATUS message is
        // skipped, and lowercase "passing" is still read.
        Assert.Equal(("STA", "1234567", new DateTimeOffset(2026, 5, 3, 12, 0, 1, TimeSpan.Zero).AddTicks(1234567), 82, 33, 3),
            (passings[0].Loop, passings[0].Transponder, passings[0].Timestamp, passings[0].Power, passings[0].Hits, passings[0].Battery));
        // With no rtc_time the reception time is used. " 42 " is trimmed, hits 2.4 becomes 2, and
        // missing strength and battery give 0.
        Assert.Equal(("42", received, 0, 2, 0), (passings[1].Transponder, passings[1].Timestamp, passings[1].Power, passings[1].Hits, passings[1].Battery));
        Assert.Empty(AmmcP3Protocol.ParsePassingsJson("{not json", received));
    }

    [Fact]
    public void FrameReaderSkipsNoiseKeepsEscapesAndJoinsSplitFrames()
    {
        var reader = new AmmcP3FrameReader();
        // Starts with 0x8E and ends with 0x8F. The 0x8F after the 0x8D does not end it, because
        // the whole six bytes come back as one frame with the escape kept.
        byte[] frame = [0x8E, 0x02, 0x8D, 0x8F, 0x10, 0x8F];

        Assert.Empty(reader.Feed([0x01, 0x8F, .. frame[..3]]));
        var frames = reader.Feed([.. frame[3..], 0x8E, 0x05]);

        Assert.Equal(frame, Assert.Single(frames));
        // The pending 0x8E 0x05 is dropped when a new 0x8E starts, so only the fresh frame is
        // returned.
        Assert.Equal([0x8E, 0x07, 0x8F], Assert.Single(reader.Feed([0x8E, 0x07, 0x8F])));
    }
}

public class VeroProtocolTests
{
    [Fact]
    public void EncodeLaysOutIdsLapTimeGapsAndChecksum()
    {
        var frame = VeroProtocol.Encode(1, 2, 0x010203, 83_456, 3, 12, leaderGapMs: 75_250, leaderLapGap: null, previousLapGap: 1);

        Assert.Equal(29, frame.Length);
        // Bytes 7 to 11 hold the 83 456 ms lap as 0, 1, 23 and 0x01C8 (456). These are followed by
        // position 3 and the lap count 12 as two bytes.
        Assert.Equal(new byte[] { 0, 0, 1, 0x25, 1, 2, 3, 0, 1, 23, 0x01, 0xC8, 3, 0, 12 }, frame[..15]);
        // The 75 250 ms leader gap shows as 15 and 0x00FA (250).
        Assert.Equal(new byte[] { 5, 15, 0x00, 0xFA, 4 }, frame[18..23]);
        // A big-endian sum of bytes 0 to 25 goes into bytes 26 and 27, and the frame ends with
        // byte 13.
        Assert.Equal(frame[..26].Sum(x => x), (frame[26] << 8) | frame[27]);
        Assert.Equal(13, frame[28]);
        Assert.Throws<ArgumentOutOfRangeException>(() => VeroProtocol.Encode(1, 15, 1, 0, 1, 1));
    }

    [Fact]
    public void AcknowledgementMustEchoTheIdsWithItsChecksum()
    {
        var sent = VeroProtocol.Encode(1, 1, 77, 60_000, 1, 1);
        var ack = new byte[11];
        sent.AsSpan(1, 6).CopyTo(ack.AsSpan(1));
        ack[7] = 0x42;
        var sum = ack[..8].Sum(x => x);
        ack[8] = (byte)(sum >> 8); ack[9] = (byte)sum; ack[10] = 13;

        Assert.True(VeroProtocol.IsAck(ack, sent));
        ack[9]++;
        Assert.False(VeroProtocol.IsAck(ack, sent));
        // An ack is matched to the ids of the frame it answers, so a frame for receiver 78 does
        // not match.
        Assert.False(VeroProtocol.IsAck(ack, VeroProtocol.Encode(1, 1, 78, 60_000, 1, 1)));
    }
}
