/*
 * Sends lap data to a VERO transmitter over a serial port. VeroProtocol.Encode builds a 29-byte
 * frame, and callers pass it to VeroConnection.Enqueue with a callback that says whether the frame
 * is still wanted. One background worker takes frames from a bounded queue and writes each one up
 * to the configured number of repetitions, waiting for an 11-byte acknowledgement after every
 * write. VeroSettings holds the port, identifiers and receiver/kart assignments.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Ports;
using System.Threading.Channels;

namespace Peldevik.Timing;

public sealed class VeroSettings
{
    public bool Enabled { get; set; }
    public string Port { get; set; } = "";
    public int BaseId { get; set; } = 1;
    public int TransmitterId { get; set; } = 1;
    public int Repetitions { get; set; } = 3;
    public List<VeroAssignment> Assignments { get; set; } = [];
}

public sealed class VeroAssignment
{
    public int ReceiverId { get; set; }
    public string Kart { get; set; } = "";
}

public sealed class VeroConnection : IAsyncDisposable
{
    private record SendRequest(byte[] Frame, DateTimeOffset CreatedUtc, Func<bool> IsCurrent);
    /// <summary>
    /// Holds at most 64 frames. When the queue is full the oldest pending frame is dropped, so
    /// Enqueue never blocks, and its TryWrite result is ignored.
    /// </summary>
    private readonly Channel<SendRequest> _queue = Channel.CreateBounded<SendRequest>(
        new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly SerialPort _port;
    private readonly Task _worker;
    private readonly int _repetitions;
    public event Action<string>? StatusChanged;

    public VeroConnection(VeroSettings settings)
    {
        // Repetitions are limited to 1–4, so a setting of 0 still sends each frame once.
        _repetitions = Math.Clamp(settings.Repetitions, 1, 4);
        _port = new SerialPort(settings.Port, 115200, Parity.None, 8, StopBits.One)
        { Handshake = Handshake.None, ReadTimeout = 100, WriteTimeout = 1000 };
        // If Open fails, the port is disposed and the exception reaches the caller, and no worker
        // is started.
        try { _port.Open(); }
        catch { _port.Dispose(); throw; }
        _worker = Task.Run(RunAsync);
    }

    public void Enqueue(byte[] frame, Func<bool> isCurrent) => _queue.Writer.TryWrite(new(frame, DateTimeOffset.UtcNow, isCurrent));

    private async Task RunAsync()
    {
        try
        {
            await foreach (var command in _queue.Reader.ReadAllAsync(_stop.Token))
            {
                // Frames older than 3 seconds are skipped. Before each repetition the age and
                // IsCurrent are checked again, so superseded data is not resent.
                if (DateTimeOffset.UtcNow - command.CreatedUtc > TimeSpan.FromSeconds(3)) continue;
                for (var repetition = 0; repetition < _repetitions; repetition++)
                {
                    _stop.Token.ThrowIfCancellationRequested();
                    if (!command.IsCurrent() || DateTimeOffset.UtcNow - command.CreatedUtc > TimeSpan.FromSeconds(3)) break;
                    // Clears unread bytes so that only replies to this write are scanned for the
                    // acknowledgement.
                    _port.DiscardInBuffer();
                    _port.Write(command.Frame, 0, command.Frame.Length);
                    var received = new List<byte>();
                    var deadline = Environment.TickCount64 + 1000;
                    var accepted = false;
                    // Waits up to one second, reading byte by byte. The 100 ms ReadTimeout makes
                    // ReadByte throw TimeoutException, which loops back to recheck the deadline
                    // and the stop request.
                    while (!_stop.IsCancellationRequested && Environment.TickCount64 < deadline)
                    {
                        try { received.Add((byte)_port.ReadByte()); }
                        catch (TimeoutException) { continue; }
                        // Sliding window: tests the first 11 bytes and drops one byte from the
                        // front until they match or fewer than 11 remain, so leading noise is
                        // skipped.
                        while (received.Count >= 11)
                        {
                            if (VeroProtocol.IsAck(received.Take(11).ToArray(), command.Frame)) { accepted = true; break; }
                            received.RemoveAt(0);
                        }
                        if (accepted) break;
                    }
                    // Stopping while waiting ends the worker quietly. A missing acknowledgement
                    // ends it too: the status reports the message and the port closes, so later
                    // frames are not sent.
                    _stop.Token.ThrowIfCancellationRequested();
                    if (!accepted) throw new IOException("VERO : aucune réponse de l’émetteur. Vérifiez la connexion puis reconnectez-le dans les paramètres.");
                    StatusChanged?.Invoke("VERO : émetteur connecté · accusé de réception reçu");
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!_stop.IsCancellationRequested) { StatusChanged?.Invoke(ex.Message); }
        finally { _queue.Writer.TryComplete(); _port.Close(); }
    }

    /// <summary>
    /// Cancels, completes the queue and waits for the worker, whose finally closes the port, before
    /// disposing the port and the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _queue.Writer.TryComplete();
        await _worker;
        _port.Dispose();
        _stop.Dispose();
    }
}

/// <summary>Trame de 29 octets du protocole PC VERO.</summary>
public static class VeroProtocol
{
    /// <summary>
    /// Fills the frame's fields big-endian. Bytes 1–2 hold the base id, byte 3 holds the
    /// transmitter id in its high nibble, and bytes 4–6 hold the receiver id. For lapMs 83_456,
    /// bytes 7–9 are 0, 1 and 23, and bytes 10–11 hold 456.
    /// </summary>
    public static byte[] Encode(int baseId, int transmitterId, int receiverId, long lapMs, int position, int laps,
        long? leaderGapMs = null, long? previousGapMs = null, int? leaderLapGap = null, int? previousLapGap = null)
    {
        // Accepted ranges: base id 1–65535, transmitter id 1–14, receiver id 1 up to but not
        // including 0xfffffe.
        if (baseId is < 1 or > 0xffff || transmitterId is < 1 or > 14 || receiverId is < 1 or >= 0xfffffe)
            throw new ArgumentOutOfRangeException(nameof(receiverId), "Identifiant VERO hors plage.");
        var b = new byte[29];
        Put16(b, 1, baseId);
        b[3] = (byte)((transmitterId << 4) | 5);
        b[4] = (byte)(receiverId >> 16);
        b[5] = (byte)(receiverId >> 8);
        b[6] = (byte)receiverId;
        if (lapMs is < 0 or >= 360_000_000)
            b[7] = 255;
        else
        {
            b[7] = (byte)(lapMs / 3_600_000);
            b[8] = (byte)(lapMs / 60_000 % 60);
            b[9] = (byte)(lapMs / 1000 % 60);
            Put16(b, 10, (int)(lapMs % 1000));
        }
        // Out-of-range values are sent as all-ones markers: 255 for position and 65535 for laps.
        b[12] = position is >= 1 and <= 199 ? (byte)position : (byte)255;
        Put16(b, 13, laps is >= 0 and <= 1999 ? laps : 65535);
        b[15] = 63;
        Put16(b, 16, 8191);
        Gap(b, 18, leaderGapMs, leaderLapGap);
        Gap(b, 22, previousGapMs, previousLapGap);
        // Bytes 26–27 hold the sum of bytes 0–25; the largest possible sum, 26 × 255 = 6630, fits
        // in 16 bits.
        Put16(b, 26, b[..26].Sum(x => (int)x));
        b[28] = 13;
        return b;
    }

    /// <summary>
    /// A lap gap of 0–59 takes priority and is written as laps &lt;&lt; 2. Otherwise a time gap
    /// under one hour is written as minutes &lt;&lt; 2 | 1, then seconds, then milliseconds, so
    /// 75_250 ms gives 5, 15 and 250. Anything else gives 252.
    /// </summary>
    private static void Gap(byte[] b, int offset, long? ms, int? laps)
    {
        if (laps is >= 0 and <= 59)
            b[offset] = (byte)(laps.Value << 2);
        else if (ms is null or < 0 or >= 3_600_000)
            b[offset] = 252;
        else
        {
            b[offset] = (byte)((ms.Value / 60_000 << 2) | 1);
            b[offset + 1] = (byte)(ms.Value / 1000 % 60);
            Put16(b, offset + 2, (int)(ms.Value % 1000));
        }
    }

    private static void Put16(byte[] b, int at, int value)
    {
        b[at] = (byte)(value >> 8);
        b[at + 1] = (byte)value;
    }

    /// <summary>
    /// A valid acknowledgement is 11 bytes that start with 0 and end with 13. Its bytes 1–6 must
    /// equal the sent frame's bytes 1–6, and bytes 8–9 must equal the sum of its bytes 0–7.
    /// </summary>
    public static bool IsAck(ReadOnlySpan<byte> ack, ReadOnlySpan<byte> sent)
    {
        if (ack.Length != 11 || sent.Length != 29 || ack[0] != 0 || ack[10] != 13 || !ack[1..7].SequenceEqual(sent[1..7]))
            return false;
        var sum = 0;
        for (var i = 0; i < 8; i++) sum += ack[i];
        return sum == ((ack[8] << 8) | ack[9]);
    }
}
