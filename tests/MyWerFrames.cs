/*
 * Assembles MyWER byte frames for tests: Dated fills a zeroed buffer with command, reader id and
 * date and time (year minus 2000), Passing and Clock add their fields, and Sealed writes the
 * checksum and CR LF. For a 19-byte clock frame, bytes 0 to 12 are summed, the sum goes
 * little-endian into bytes 13 to 16, and bytes 17 and 18 are CR and LF.
 */
using System.Buffers.Binary;

namespace Peldevik.Timing.Tests;

/// <summary>Builds MyWER frames as a reader sends them: the checksum is the plain byte sum.</summary>
internal static class MyWerFrames
{
    public static byte[] Passing(uint transponder, DateTime at, byte readerId = 1, ushort signal = 7, bool lowBattery = false, bool littleEndian = true)
    {
        var frame = Dated(0x50, 32, readerId, at);
        Put32(frame, 13, transponder, littleEndian);
        Put32(frame, 17, (uint)at.Millisecond, littleEndian);
        // The byte order flag governs every multi-byte field and the checksum alike.
        if (littleEndian) BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(21), signal);
        else BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(21), signal);
        frame[23] = (byte)(lowBattery ? 1 : 0);
        return Sealed(frame, littleEndian);
    }

    /// <summary>
    /// uint.MaxValue stands for no override, so the milliseconds field then takes at.Millisecond.
    /// </summary>
    public static byte[] Clock(DateTime at, byte readerId = 1, uint milliseconds = uint.MaxValue)
    {
        var frame = Dated(0x85, 19, readerId, at);
        Put32(frame, 9, milliseconds == uint.MaxValue ? (uint)at.Millisecond : milliseconds, true);
        return Sealed(frame, true);
    }

    private static byte[] Dated(byte command, int length, byte readerId, DateTime at)
    {
        var frame = new byte[length];
        frame[1] = command;
        frame[2] = readerId;
        frame[3] = (byte)(at.Year - 2000); frame[4] = (byte)at.Month; frame[5] = (byte)at.Day;
        frame[6] = (byte)at.Hour; frame[7] = (byte)at.Minute; frame[8] = (byte)at.Second;
        return frame;
    }

    private static byte[] Sealed(byte[] frame, bool littleEndian)
    {
        uint sum = 0;
        for (var i = 0; i < frame.Length - 6; i++) sum += frame[i];
        Put32(frame, frame.Length - 6, sum, littleEndian);
        frame[^2] = 0x0D; frame[^1] = 0x0A;
        return frame;
    }

    private static void Put32(byte[] frame, int offset, uint value, bool littleEndian)
    {
        if (littleEndian) BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(offset), value);
        else BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(offset), value);
    }
}
