/*
 * Plays short sine-wave beeps that are built in memory as WAV data. Request validates a tone and
 * adds it to a bounded queue without blocking. One long-running worker, started by the
 * constructor, plays queued tones one at a time with PlaySync, so one instance's beeps play in
 * order without overlapping and callers never wait for audio. PlayOnce and CreateWave also work
 * directly, without the queue, and Dispose stops the worker and releases the queue.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Media;
using System.Text;

namespace Peldevik.Timing;

/// <summary>
/// Bip court joué sur une tâche dédiée, à partir d'une file bornée.
/// </summary>
internal sealed class AudioBeeper : IDisposable
{
    private readonly record struct Tone(
        int Frequency,
        int DurationMilliseconds,
        int VolumePercent);

    /// <summary>
    /// Capacity 64 bounds the backlog; once it is full, further requests are dropped rather than
    /// blocking the caller.
    /// </summary>
    private readonly BlockingCollection<Tone> _queue = new(boundedCapacity: 64);
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Task _worker;
    private readonly Action<string>? _log;

    public AudioBeeper(Action<string>? log = null)
    {
        _log = log;
        // LongRunning gives the worker its own thread, since it spends its whole life blocked on
        // the queue or in PlaySync.
        _worker = Task.Factory.StartNew(
            Run,
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    /// A disabled request, zero volume or a cancelled beeper returns before validation, so zero
    /// volume with a bad frequency does not throw. Any other out-of-range value throws, and a full
    /// queue logs a message and drops the tone.
    /// </summary>
    public void Request(bool enabled, int frequency, int durationMilliseconds = 50, int volumePercent = 100)
    {
        if (!enabled || volumePercent == 0 || _cancellation.IsCancellationRequested)
            return;
        Validate(frequency, durationMilliseconds, volumePercent);

        if (!_queue.TryAdd(new Tone(frequency, durationMilliseconds, volumePercent)))
            _log?.Invoke("File des bips saturée ; un signal sonore a été ignoré.");
    }

    /// <summary>
    /// Blocks the calling thread until the sound has finished.
    /// </summary>
    public static void PlayOnce(int frequency, int durationMilliseconds = 50, int volumePercent = 100)
    {
        Validate(frequency, durationMilliseconds, volumePercent);
        byte[] bytes = CreateWave(frequency, durationMilliseconds, volumePercent);
        using var stream = new MemoryStream(bytes, writable: false);
        using var player = new SoundPlayer(stream);
        player.PlaySync();
    }

    /// <summary>
    /// Écrit un WAV PCM 16 bits mono à partir d'un seul buffer.
    /// </summary>
    internal static byte[] CreateWave(int frequency, int durationMilliseconds, int volumePercent)
    {
        Validate(frequency, durationMilliseconds, volumePercent);
        const int sampleRate = 44_100;
        // Example: 50 ms gives 44100 × 50 / 1000 = 2205 samples and 4410 data bytes, so with the
        // 44-byte header the buffer is 4454 bytes.
        int sampleCount = Math.Max(1, sampleRate * durationMilliseconds / 1000);
        int dataSize = sampleCount * sizeof(short);
        // Linear fades of up to 220 samples, about 5 ms, at each end avoid clicks; the half-length
        // cap keeps the two fades from overlapping.
        int fadeSamples = Math.Min(sampleCount / 2, 220);
        // The peak is 80 % of full scale times the volume, for example 32767 × 0.5 × 0.8 ≈ 13107
        // at 50 %.
        double maximumAmplitude = short.MaxValue * (volumePercent / 100d) * 0.8;

        using var stream = new MemoryStream(44 + dataSize);
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        // The header fields come in this order: RIFF size (36 plus data), a 16-byte fmt chunk with
        // format 1 (PCM) and 1 channel, sample rate, byte rate 88200, block alignment 2, 16 bits
        // per sample, then the data chunk size. BinaryWriter writes little-endian, as WAV needs.
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataSize);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * sizeof(short));
        writer.Write((short)sizeof(short));
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);

        for (int i = 0; i < sampleCount; i++)
        {
            double envelope = 1.0;
            // The envelope rises from 0 at the first sample and falls back to 0 at the last, so
            // the wave starts and ends in silence.
            if (fadeSamples > 0 && i < fadeSamples)
                envelope = i / (double)fadeSamples;
            else if (fadeSamples > 0 && i >= sampleCount - fadeSamples)
                envelope = (sampleCount - 1 - i) / (double)fadeSamples;

            double radians = 2 * Math.PI * frequency * i / sampleRate;
            var sample = (short)(Math.Sin(radians) * maximumAmplitude * Math.Max(0, envelope));
            writer.Write(sample);
        }
        writer.Flush();
        return stream.ToArray();
    }

    private void Run()
    {
        try
        {
            // Cancellation ends the loop even if tones are still queued. A failure on one tone is
            // logged and the next tone is played.
            foreach (var request in _queue.GetConsumingEnumerable(_cancellation.Token))
            {
                try
                {
                    PlayOnce(request.Frequency, request.DurationMilliseconds, request.VolumePercent);
                }
                catch (Exception ex)
                {
                    _log?.Invoke($"Lecture du bip impossible : {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static void Validate(int frequency, int durationMilliseconds, int volumePercent)
    {
        if (frequency is < 200 or > 5_000)
            throw new ArgumentOutOfRangeException(nameof(frequency), "Fréquence du bip : 200 à 5000 Hz.");
        if (durationMilliseconds is < 20 or > 1_000)
            throw new ArgumentOutOfRangeException(nameof(durationMilliseconds), "Durée du bip : 20 à 1000 ms.");
        if (volumePercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(volumePercent), "Volume du bip : 0 à 100 %.");
    }

    public void Dispose()
    {
        // Completing the queue and cancelling stop the worker at its next wait. A beep already
        // playing is not cut off, so the wait is capped at 1.5 s before the token and queue are
        // disposed.
        _queue.CompleteAdding();
        _cancellation.Cancel();
        try
        {
            _worker.Wait(1500);
        }
        catch (AggregateException) when (_cancellation.IsCancellationRequested)
        {
        }
        _cancellation.Dispose();
        _queue.Dispose();
    }
}
