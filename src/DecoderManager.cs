/*
 * Runs one DecoderConnection per enabled stopwatch, keyed by stopwatch number, and relays each
 * connection's passings, status and raw data as events tagged with that number. StartAsync first
 * stops whatever is running, then starts stopwatches in ascending number order. A stopwatch that
 * fails to start is disposed and reported as a warning rather than aborting the rest. Passings go
 * through ForwardPassingAsync, which awaits each subscriber in turn. StopAsync empties the
 * dictionary before stopping anything.
 */
namespace Peldevik.Timing;

public sealed class DecoderManager : IAsyncDisposable
{
    private readonly Dictionary<int, DecoderConnection> _connections = new();

    public IReadOnlyDictionary<int, DecoderConnection> Connections => _connections;

    public bool IsRunning => _connections.Values.Any(x => x.IsRunning);

    public event Func<Passing, Task>? PassingReceived;
    public event Action<int, string>? StatusChanged;
    public event Action<int, string>? RawDataReceived;

    public async Task<IReadOnlyList<string>> StartAsync(IEnumerable<StopwatchSettings> stopwatches)
    {
        await StopAsync();

        var warnings = new List<string>();
        foreach (var stopwatch in stopwatches.Where(x => x.Enabled).OrderBy(x => x.Number))
        {
            var number = stopwatch.Number;
            var decoder = new DecoderConnection();
            // Each handler captures this stopwatch's number, so events from the connection reach
            // subscribers already tagged with it.
            decoder.PassingReceived += passing => ForwardPassingAsync(number, passing);
            decoder.StatusChanged += status => StatusChanged?.Invoke(number, status);
            decoder.RawDataReceived += data => RawDataReceived?.Invoke(number, data);

            try
            {
                await decoder.StartAsync(ToConnectionSettings(stopwatch));
                // The connection is added only after StartAsync returns, so Connections and
                // IsRunning hold only connections that started.
                _connections[number] = decoder;
            }
            catch (Exception ex)
            {
                // A start failure is collected instead of thrown, and the caller receives all such
                // messages once every stopwatch has been tried.
                warnings.Add($"Chronomètre {number}: {ex.Message}");
                await decoder.DisposeAsync();
            }
        }

        return warnings;
    }

    internal async Task ForwardPassingAsync(int stopwatchNumber, Passing passing)
    {
        // The with expression yields a copy of the passing with the stopwatch number set.
        var tagged = passing with { StopwatchNumber = stopwatchNumber };
        if (PassingReceived is not null)
        {
            // Invoking the multicast delegate directly would return only the last handler's task.
            // Walking the invocation list awaits every handler, one after another in subscription
            // order, so a slow handler delays the next.
            foreach (var handler in PassingReceived.GetInvocationList().Cast<Func<Passing, Task>>())
            {
                await handler(tagged);
            }
        }
    }

    public async Task StopAsync()
    {
        // The dictionary is snapshotted and cleared before stopping, so Connections reads empty
        // even when a stop or dispose later throws.
        var connections = _connections.Values.ToList();
        _connections.Clear();
        var errors = new List<Exception>();
        foreach (var connection in connections)
        {
            try
            {
                await connection.StopAsync();
            }
            catch (Exception ex) { errors.Add(ex); }
            finally
            {
                // Disposal runs even if StopAsync throws, and one failure does not keep the
                // other connections open: the failures are thrown once all are stopped.
                try { await connection.DisposeAsync(); }
                catch (Exception ex) { errors.Add(ex); }
            }
        }
        if (errors.Count > 0) throw new AggregateException(errors);
    }

    /// <summary>
    /// Maps one stopwatch's connection fields onto the AppSettings shape that
    /// DecoderConnection.StartAsync takes.
    /// </summary>
    private static AppSettings ToConnectionSettings(StopwatchSettings stopwatch) => new()
    {
        Connection = stopwatch.Connection,
        SerialPort = stopwatch.SerialPort,
        DecoderIp = stopwatch.IpAddress,
        DecoderPort = stopwatch.RemotePort,
        DecoderLocalPort = stopwatch.LocalPort
    };

    public async ValueTask DisposeAsync() => await StopAsync();
}
