/*
 * Pushes the timing engine's snapshot to every connected TCP client from two background loops that
 * StartAsync starts. One loop accepts connections into a shared client list; the other writes a
 * fresh line to a copy of that list once per tick. Both loops and DisposeAsync touch the list only
 * under its lock. DisposeAsync cancels the shared token, stops the listener, waits for both loops
 * and only then closes the clients that remain.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Peldevik.Timing;

/// <summary>
/// Diffusion TCP pour PELDEVIK Live Uploader : chaque seconde, une ligne JSON par client connecté,
/// dans l'enveloppe du bridge (type "timing.snapshot", version 1, l'instantané en payload).
/// </summary>
public sealed class EliteBroadcastServer : IAsyncDisposable
{
    private readonly TimingEngine _engine;
    private readonly List<TcpClient> _clients = [];
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _accepting;
    private Task? _sending;

    public EliteBroadcastServer(TimingEngine engine) => _engine = engine;

    public Task StartAsync(int port)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        _cts = new CancellationTokenSource();
        _accepting = Task.Run(() => AcceptLoop(_listener, _cts.Token));
        _sending = Task.Run(() => SendLoop(_cts.Token));
        return Task.CompletedTask;
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancellation, or the listener's Stop in DisposeAsync, makes this throw. The
                // filter below swallows it only once cancellation was requested, so any other
                // failure ends accepting and resurfaces when DisposeAsync awaits the task.
                var client = await listener.AcceptTcpClientAsync(ct);
                lock (_clients) _clients.Add(client);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
    }

    private async Task SendLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The line is serialized once per tick and shared by every client; the trailing
                // newline byte separates one snapshot from the next on the stream.
                byte[] line = [.. JsonSerializer.SerializeToUtf8Bytes(new { type = "timing.snapshot", version = 1, payload = _engine.Snapshot() }), (byte)'\n'];
                TcpClient[] clients;
                // The list is copied under the lock so the awaited writes run without holding it;
                // a client accepted meanwhile gets its first line on the next tick.
                lock (_clients) clients = _clients.ToArray();
                foreach (var client in clients)
                {
                    // A client that went away fails its write and is dropped.
                    try { await client.GetStream().WriteAsync(line, ct); }
                    catch (Exception) when (!ct.IsCancellationRequested)
                    {
                        lock (_clients) _clients.Remove(client);
                        client.Dispose();
                    }
                }
                // The pause comes after the writes, so a tick lasts one second plus the time the
                // writes took.
                await Task.Delay(1000, ct);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        _listener?.Stop();
        if (_accepting != null) await _accepting;
        if (_sending != null) await _sending;
        lock (_clients)
        {
            foreach (var client in _clients) client.Dispose();
            _clients.Clear();
        }
        _cts?.Dispose();
    }
}
