/*
 * Pushes timing snapshots to a remote WebSocket endpoint in the background. StartAsync launches a
 * loop that connects, with a bearer token when one is given, and then sends one JSON text message
 * wrapping TimingEngine.Snapshot every second. Any failure reports a status, waits five seconds
 * and reconnects on a fresh socket. DisposeAsync cancels the loop and closes the current socket.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace Peldevik.Timing;

public sealed class BridgeClient : IAsyncDisposable
{
    private readonly TimingEngine _engine;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;

    public event Action<string>? StatusChanged;

    public BridgeClient(TimingEngine engine) => _engine = engine;

    /// <summary>
    /// Returns at once; a blank url leaves the bridge off and starts no loop.
    /// </summary>
    public Task StartAsync(string? url, string? token)
    {
        if (string.IsNullOrWhiteSpace(url)) return Task.CompletedTask;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => Loop(url, token, _cts.Token));
        return Task.CompletedTask;
    }

    private async Task Loop(string url, string? token, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A ClientWebSocket cannot reconnect after it fails or closes, so each attempt
                // creates a new one.
                _socket?.Dispose();
                _socket = new ClientWebSocket();
                if (!string.IsNullOrWhiteSpace(token))
                    _socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                await _socket.ConnectAsync(new Uri(url), ct);
                StatusChanged?.Invoke("Bridge PELDEVIK connecté");
                while (_socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    var body = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        type = "timing.snapshot",
                        version = 1,
                        payload = _engine.Snapshot()
                    });
                    await _socket.SendAsync(body, WebSocketMessageType.Text, true, ct);
                    await Task.Delay(1000, ct);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Once cancellation has been requested the filter no longer matches, so the
                // exception ends the loop instead of starting another retry.
                StatusChanged?.Invoke("Bridge hors ligne: " + ex.Message);
                await Task.Delay(5000, ct);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        if (_socket?.State == WebSocketState.Open)
        {
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", CancellationToken.None); }
            catch { }
        }
        _socket?.Dispose();
        _cts?.Dispose();
    }
}
