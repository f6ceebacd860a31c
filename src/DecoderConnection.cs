/*
 * Connects to one timing decoder at a time over the transport chosen in settings, and turns what
 * it sends into Passing events for subscribers. StartAsync first stops any earlier session, then
 * opens a serial port, UDP socket, TCP stream or gRPC channel, and starts one background read loop
 * tied to a shared cancellation token. Each loop frames the incoming bytes or lines, reports raw
 * text and status strings, and raises PassingReceived. Outgoing MyWER commands all go through one
 * write lock, and the status and MyWER requests pick the live transport from _activeConnection and
 * whichever handles are non-null. StopAsync cancels the loops, sends stop bytes where the line
 * protocol has them, disposes every handle and resets per-session state, so StartAsync can be
 * called again.
 */
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using RaceResult.Ubidium;

namespace Peldevik.Timing;

public sealed class DecoderConnection : IAsyncDisposable
{
    // Serializes outgoing MyWER frames so commands cannot interleave.
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// _myWerReaderId starts at 1 and is replaced by the id in each parsed MyWER clock frame, so
    /// later commands address the reader that last answered; StopAsync puts it back to 1.
    /// </summary>
    private SerialPort? _serial; private UdpClient? _udp; private TcpClient? _tcp; private NetworkStream? _tcpStream; private string _myWerTcpIp = ""; private int _myWerTcpPort; private byte _myWerReaderId = 1;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The read loops await this before reading further input, so a slow subscriber delays the next
    /// frame and, for line protocols and gRPC, the acknowledgement sent to the decoder.
    /// </summary>
    public event Func<Passing, Task>? PassingReceived;
    public event Action<string>? StatusChanged;
    public event Action<string>? RawDataReceived;
    public event Action<byte, DateTime, DateTimeOffset>? MyWerClockReceived;
    public event Action<Passing, DateTimeOffset>? MyWerManualTestReceived;
    /// <summary>
    /// Holds 0 or 1. RequestMyWerManualTestAsync sets it and HandleMyWerFrame consumes it
    /// atomically, so at most one matching passing is diverted per request.
    /// </summary>
    private int _suppressNextManualPassing;
    public bool IsRunning => _cts is not null;
    /// <summary>
    /// Needs both the MyWER kind and a live handle, so a closed serial port or a cleared stream
    /// makes this false even while IsRunning stays true.
    /// </summary>
    public bool IsMyWer => IsRunning && ((_activeConnection == ConnectionKind.MyWerSerial && _serial?.IsOpen == true) || (_activeConnection == ConnectionKind.MyWerTcp && _tcpStream is not null));
    // Drive health of the MYLAPS TranX3 P3 loops. Set from the loop tasks and read by the
    // status-check path — volatile keeps that cross-thread read cheap and well defined.
    private volatile bool _mylapsP3LoopHealthy;
    private ConnectionKind _activeConnection;
    private GrpcChannel? _ubidiumChannel;
    private TimingSystem.TimingSystemClient? _ubidiumClient;
    private AsyncDuplexStreamingCall<PassingRequest, PassingResponse>? _ubidiumPassings;

    public async Task StartAsync(AppSettings settings)
    {
        await StopAsync();
        // The token source and kind are set before any transport opens, so if an open below
        // throws, the exception reaches the caller and a later StopAsync still finds them to clean
        // up.
        _cts = new CancellationTokenSource(); _activeConnection = settings.Connection;
        if (settings.Connection == ConnectionKind.Simulation)
        {
            // Nothing is opened in simulation; passings come only from SimulateAsync.
            StatusChanged?.Invoke("Simulation prête");
            return;
        }
        if (settings.Connection == ConnectionKind.Serial)
        {
            // The line protocol runs at 19200 8-N-1 with CRLF lines; the 1000 ms read timeout lets
            // SerialLoop's blocking ReadLine return regularly so it can recheck cancellation.
            _serial = new SerialPort(settings.SerialPort, 19200, Parity.None, 8, StopBits.One){Handshake = Handshake.None, NewLine = "\r\n", ReadTimeout = 1000}; _serial.Open();
            _serial.Write(DecoderProtocol.Start, 0, DecoderProtocol.Start.Length);
            StatusChanged?.Invoke($"Série {settings.SerialPort} connectée");
            _ = Task.Run(() => SerialLoop(_cts.Token));
        }
        else if (settings.Connection == ConnectionKind.MyWerSerial)
        {
            // MyWER serial is binary and framed by MyWerProtocol, so no NewLine is set, and
            // nothing is sent until a command is requested.
            _serial = new SerialPort(settings.SerialPort, 115200, Parity.None, 8, StopBits.One){Handshake = Handshake.None, ReadTimeout = 1000}; _serial.Open();
            StatusChanged?.Invoke($"MyWER MCI 330 série {settings.SerialPort} connecté (115200 8-N-1)");
            _ = Task.Run(() => MyWerSerialLoop(_cts.Token));
        }
        else if (settings.Connection == ConnectionKind.MylapsP3Serial)
        {
            // Fail fast if the AMMC libraries are missing or mismatched — better than a
            // decoder that accepts packets a moment later and fails every conversion.
            AmmcP3Protocol.EnsureAvailable();
            _serial = new SerialPort(settings.SerialPort, 9600, Parity.None, 8, StopBits.One){Handshake = Handshake.None, ReadTimeout = 1000}; _serial.Open();
            // The loop gets the base stream through a local, so it keeps its own reference even
            // after StopAsync clears _serial.
            var ammcSerialStream = _serial.BaseStream;
            // Marked healthy before the loop starts so RequestStatusAsync succeeds straight away;
            // the loop clears it when it stops.
            _mylapsP3LoopHealthy = true;
            StatusChanged?.Invoke($"MYLAPS TranX3 série {settings.SerialPort} connecté (P3, 9600 8-N-1, conversion AMMC)");
            _ = Task.Run(() => MylapsP3Loop(ammcSerialStream, $"série {settings.SerialPort}", _cts.Token));
        }
        else if (settings.Connection == ConnectionKind.Udp)
        {
            // Binding the local port and connecting the socket lets SendAsync omit the endpoint,
            // and restricts received datagrams to the decoder's address. The start command is sent
            // before the loop runs.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, settings.DecoderLocalPort)); _udp.Connect(settings.DecoderIp, settings.DecoderPort); await _udp.SendAsync(DecoderProtocol.Start, _cts.Token);
            StatusChanged?.Invoke($"UDP {settings.DecoderIp}:{settings.DecoderPort} connecté");
            _ = Task.Run(() => UdpLoop(_cts.Token));
        }
        else if (settings.Connection == ConnectionKind.MyWerTcp)
        {
            _myWerTcpIp = settings.DecoderIp; _myWerTcpPort = settings.DecoderPort;
            // Connect the client, not a passive listener. Keep the stream open: polling and
            // all read loops reuse it, and stopping closes the connection cleanly.
            _tcp = new TcpClient(); await _tcp.ConnectAsync(settings.DecoderIp, settings.DecoderPort, _cts.Token); _tcpStream = _tcp.GetStream();
            StatusChanged?.Invoke($"MyWER MCI 330 TCP {settings.DecoderIp}:{settings.DecoderPort} connecté");
            _ = Task.Run(() => MyWerTcpLoop(_cts.Token));
        }
        else if (settings.Connection == ConnectionKind.MylapsP3Tcp)
        {
            AmmcP3Protocol.EnsureAvailable();
            // NoDelay stops Nagle's algorithm from holding back the small frames written to this
            // socket.
            _tcp = new TcpClient { NoDelay = true };
            await _tcp.ConnectAsync(settings.DecoderIp, settings.DecoderPort, _cts.Token);
            _tcpStream = _tcp.GetStream();
            var ammcTcpStream = _tcpStream;
            _mylapsP3LoopHealthy = true;
            StatusChanged?.Invoke($"MYLAPS TranX3 TCP {settings.DecoderIp}:{settings.DecoderPort} connecté (P3, conversion AMMC)");
            _ = Task.Run(() => MylapsP3Loop(ammcTcpStream, $"TCP {settings.DecoderIp}:{settings.DecoderPort}", _cts.Token));
        }
        else
        {
            var handler = new HttpClientHandler{ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator};
            var address = $"https://{settings.DecoderIp}:{settings.DecoderPort}";
            _ubidiumChannel = GrpcChannel.ForAddress(address, new GrpcChannelOptions{HttpHandler=handler});
            _ubidiumClient = new TimingSystem.TimingSystemClient(_ubidiumChannel);
            // The ping comes first, so an unreachable service fails StartAsync before any passing
            // stream is opened.
            await _ubidiumClient.PingAsync(new CmdPing(), cancellationToken: _cts.Token);
            _ubidiumPassings = _ubidiumClient.OpenPassingStream(cancellationToken: _cts.Token);
            // Asks for passings from now until the stream is stopped, so earlier passings are not
            // replayed on connect.
            await _ubidiumPassings.RequestStream.WriteAsync(new PassingRequest{Get=new CmdGetPassings{StartRef=CmdGetPassings.Types.StartReference.Now,EndRef=CmdGetPassings.Types.EndReference.UntilStopped}}, _cts.Token);
            StatusChanged?.Invoke($"Race Result Ubidium {settings.DecoderIp}:{settings.DecoderPort} connecté");
            _ = Task.Run(() => UbidiumLoop(_cts.Token));
        }
    }
    /// <summary>
    /// Bytes pile up in pending until TryTakeFrame removes a complete frame. If over 8192 bytes
    /// stay unframed, only the last 1024 are kept: with 9000 pending, 7976 are dropped. A zero-byte
    /// read is skipped, and any other error is reported and retried after one second while the port
    /// stays open.
    /// </summary>
    private async Task MyWerSerialLoop(CancellationToken ct)
    {
        var pending = new List<byte>(); var chunk = new byte[512];
        while (!ct.IsCancellationRequested && _serial?.IsOpen == true)
        {
            try { var count = await _serial.BaseStream.ReadAsync(chunk, ct); if(count==0) continue; pending.AddRange(chunk.AsSpan(0,count).ToArray()); while (MyWerProtocol.TryTakeFrame(pending, out var frame)) await HandleMyWerFrame(frame); if(pending.Count>8192) pending.RemoveRange(0,pending.Count-1024); }
            catch(OperationCanceledException) when(ct.IsCancellationRequested) { }
            catch(Exception ex) when(!ct.IsCancellationRequested) { StatusChanged?.Invoke($"Erreur série MyWER: {ex.Message}"); await Task.Delay(1000,ct); }
        }
    }
    /// <summary>
    /// Same framing as the serial loop, but on ASCII text; each frame has its Ethernet wrapping
    /// stripped to the byte form HandleMyWerFrame expects. A zero-byte read means the peer closed,
    /// and it is reported through StatusChanged.
    /// </summary>
    private async Task MyWerTcpLoop(CancellationToken ct)
    {
        var pending = new StringBuilder();
        var chunk = new byte[512];
        while (!ct.IsCancellationRequested && _tcpStream is not null)
        {
            try
            {
                var count = await _tcpStream.ReadAsync(chunk, ct);
                if (count == 0) throw new EndOfStreamException("Connexion fermée par le décodeur.");
                pending.Append(Encoding.ASCII.GetString(chunk, 0, count));
                while (MyWerProtocol.TryTakeFrame(pending, out var rawFrame))
                    await HandleMyWerFrame(MyWerProtocol.StripEthernet(rawFrame));
                if (pending.Length > 8192) pending.Remove(0, pending.Length - 1024);
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested) { }
            catch(Exception ex) when(!ct.IsCancellationRequested) { StatusChanged?.Invoke($"Erreur TCP MyWER: {ex.Message}"); await Task.Delay(1000,ct); }
        }
    }
    /// <summary>
    /// Every frame is reported raw first. The clock check and the passing check are independent, so
    /// one frame could trigger both.
    /// </summary>
    private async Task HandleMyWerFrame(byte[] frame)
    {
        RawDataReceived?.Invoke(MyWerProtocol.Describe(frame));
        if (MyWerProtocol.TryParseClock(frame, out var id, out var clock))
        {
            _myWerReaderId = id;
            MyWerClockReceived?.Invoke(id, clock, DateTimeOffset.Now);
        }
        if (MyWerProtocol.TryParsePassing(frame, DateTimeOffset.Now, out var passing) && passing is not null)
        {
            // The Exchange runs only when the transponder matches, because of short-circuiting, so
            // other passings never consume the flag; a matching passing with the flag clear is
            // handled as an ordinary one.
            if (passing.Transponder == "000003" &&
                Interlocked.Exchange(ref _suppressNextManualPassing, 0) == 1)
            {
                MyWerManualTestReceived?.Invoke(passing, DateTimeOffset.Now);
                return;
            }
            if (PassingReceived is not null) await PassingReceived(passing);
        }
    }
    /// <summary>
    /// The frame reader keeps partial data between reads and yields only complete frames. A
    /// conversion error on one frame is reported and the loop moves on. A library load or
    /// entry-point error marks the loop unhealthy and ends it.
    /// </summary>
    private async Task MylapsP3Loop(Stream stream, string transport, CancellationToken ct)
    {
        var frames = new AmmcP3FrameReader();
        var chunk = new byte[2048];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var count = await stream.ReadAsync(chunk, ct);
                if (count == 0) throw new EndOfStreamException("Connexion fermée par le décodeur.");
                foreach (var frame in frames.Feed(chunk.AsSpan(0, count)))
                {
                    try
                    {
                        var passings = AmmcP3Protocol.DecodeFrame(frame, DateTimeOffset.Now,
                            out var description);
                        RawDataReceived?.Invoke($"MYLAPS TranX3 P3 {Convert.ToHexString(frame)} => {description}");
                        foreach (var passing in passings)
                            if (PassingReceived is not null) await PassingReceived(passing);
                    }
                    catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
                    {
                        _mylapsP3LoopHealthy = false;
                        StatusChanged?.Invoke($"Bibliothèque AMMC indisponible ou incompatible : {ex.Message}");
                        return;
                    }
                    catch (Exception ex) { StatusChanged?.Invoke($"Erreur de conversion P3 AMMC : {ex.Message}"); }
                }
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested) { }
            catch(Exception ex) when(!ct.IsCancellationRequested)
            {
                StatusChanged?.Invoke($"Erreur MYLAPS TranX3 {transport} : {ex.Message}");
                // A TCP failure ends the loop with no reconnect, while a serial failure is retried
                // after one second.
                if (_activeConnection == ConnectionKind.MylapsP3Tcp) break;
                await Task.Delay(1000,ct);
            }
        }
        // Every exit path leaves the flag false, so RequestStatusAsync then throws instead of
        // reporting a live link.
        _mylapsP3LoopHealthy = false;
    }
    private async Task SerialLoop(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested && _serial?.IsOpen==true)
        {
            // A TimeoutException from ReadLine only means no line arrived within a second and is
            // ignored. Replies are written straight to the port from inside the loop.
            try{ await HandleLine(_serial.ReadLine(), b => { _serial.Write(b,0,b.Length); return Task.CompletedTask; }); }catch(TimeoutException){}catch(Exception ex)when(!ct.IsCancellationRequested){StatusChanged?.Invoke($"Erreur série: {ex.Message}");await Task.Delay(1000,ct);}
        }
    }

    private async Task UdpLoop(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested && _udp!=null)
        {
            // One datagram can hold several lines; it is split on CRLF or LF, empty entries are
            // dropped, and each line is handled in order, with replies going back over the
            // connected socket.
            try{var result=await _udp.ReceiveAsync(ct); var text=Encoding.ASCII.GetString(result.Buffer); foreach(var line in text.Split(new[]{"\r\n","\n"},StringSplitOptions.RemoveEmptyEntries)) await HandleLine(line,b=>_udp.SendAsync(b,ct).AsTask());}
            catch(Exception ex)when(!ct.IsCancellationRequested){StatusChanged?.Invoke($"Erreur UDP: {ex.Message}");await Task.Delay(1000,ct);}
        }
    }

    /// <summary>
    /// A line that is exactly the character with code 7 is answered with RepeatLast and not parsed.
    /// Lines that fail to parse get no reply. The Ack goes out only after subscribers finish, so a
    /// throwing handler means no Ack is sent.
    /// </summary>
    private async Task HandleLine(string line, Func<byte[],Task> send)
    {
        RawDataReceived?.Invoke(line.TrimEnd('\r','\n'));
        if(line.Length==1 && line[0]==(char)7){ await send(DecoderProtocol.RepeatLast); return; }
        if(!DecoderProtocol.TryParse(line, DateTimeOffset.Now, out var passing) || passing is null) return;
        if(PassingReceived!=null) await PassingReceived(passing);
        await send(DecoderProtocol.Ack);
    }

    /// <summary>
    /// Reads responses until the server ends the stream. Error responses are only reported. Markers
    /// and passings without a transponder id are skipped and never acknowledged. Any failure ends
    /// the loop with no restart.
    /// </summary>
    private async Task UbidiumLoop(CancellationToken ct)
    {
        if(_ubidiumPassings==null) return;
        try
        {
            while(await _ubidiumPassings.ResponseStream.MoveNext(ct))
            {
                var response=_ubidiumPassings.ResponseStream.Current;
                if(response.ResponseCase==PassingResponse.ResponseOneofCase.Error) StatusChanged?.Invoke($"Erreur Ubidium {response.Error.Code}: {response.Error.Message}");
                else if(response.ResponseCase==PassingResponse.ResponseOneofCase.Passing)
                {
                    var raw=response.Passing; RawDataReceived?.Invoke(raw.ToString());
                    if(raw.DataCase!=RaceResult.Ubidium.Passing.DataOneofCase.Marker && !string.IsNullOrWhiteSpace(raw.Transponder?.Id))
                    {
                        // Falls back to the current UTC time when the passing has no timestamp.
                        var time=raw.Time?.Utc?.ToDateTimeOffset() ?? DateTimeOffset.UtcNow;
                        // Only active transponders report a battery value; the checked casts throw
                        // OverflowException for values above int.MaxValue, which ends the loop
                        // through the general catch.
                        var battery = raw.Transponder.DataCase == RaceResult.Ubidium.Transponder.DataOneofCase.Active ? checked((int)raw.Transponder.Active.Battery) : 0;
                        var passing=new Passing("STA",raw.Transponder.Id,time,raw.Rssi,checked((int)raw.Hits),battery,raw.ToString());
                        if(PassingReceived!=null) await PassingReceived(passing);
                        // Acknowledges by the passing's id only after subscribers return.
                        await _ubidiumPassings.RequestStream.WriteAsync(new PassingRequest{Ack=new CmdAckPassing{Id=raw.Id}},ct);
                    }
                }
            }
        }
        catch(RpcException ex) when(ex.StatusCode==StatusCode.Cancelled && ct.IsCancellationRequested){}
        catch(OperationCanceledException) when(ct.IsCancellationRequested){}
        catch(Exception ex) when(!ct.IsCancellationRequested){StatusChanged?.Invoke($"Erreur Race Result Ubidium: {ex.Message}");}
    }

    public async Task SimulateAsync(string transponder)
    {
        // A simulated line goes through the same parser as real serial or UDP input, but no Ack is
        // sent; nothing happens if parsing fails or there are no subscribers.
        if(DecoderProtocol.TryParse(DecoderProtocol.BuildSimulated(transponder,DateTimeOffset.Now), DateTimeOffset.Now, out var p) && p!=null && PassingReceived!=null) await PassingReceived(p);
    }

    public async Task RequestStatusAsync()
    {
        // Handles are checked in a fixed order, gRPC client, then serial, then TCP, then UDP, and
        // the first non-null one decides the action. This ping uses no cancellation token.
        if(_ubidiumClient!=null) { await _ubidiumClient.PingAsync(new CmdPing()); StatusChanged?.Invoke("Race Result Ubidium répond"); return; }
        if(_serial?.IsOpen==true) {
            if (_activeConnection == ConnectionKind.MylapsP3Serial)
            {
                if (!_mylapsP3LoopHealthy)
                    throw new InvalidOperationException("La réception P3 MYLAPS TranX3 n'est plus active.");
                // P3 has no status poll; the read loop is the live indicator.
                StatusChanged?.Invoke("AMMC chargé ; port série MYLAPS TranX3 ouvert et en attente de messages P3.");
                return;
            }
            // For MyWER the status request is a clock request; its reply arrives later through the
            // read loop as MyWerClockReceived, not as a return value here.
            var request=_activeConnection==ConnectionKind.MyWerSerial?MyWerProtocol.BuildClockRequest(_myWerReaderId):DecoderProtocol.Status; await _writeLock.WaitAsync(); try { _serial.Write(request,0,request.Length); } finally { _writeLock.Release(); } return; }
        if(_tcpStream!=null) {
            if (_activeConnection == ConnectionKind.MylapsP3Tcp)
            {
                if (!_mylapsP3LoopHealthy)
                    throw new InvalidOperationException("La réception P3 MYLAPS TranX3 n'est plus active.");
                // P3 has no status poll; the read loop is the live indicator.
                StatusChanged?.Invoke("AMMC chargé ; connexion TCP MYLAPS TranX3 ouverte et en attente de messages P3.");
                return;
            }
            // Any TCP connection that is not P3 is treated as MyWER, so the clock request is
            // wrapped in Ethernet framing and sent as ASCII.
            var request = Encoding.ASCII.GetBytes(MyWerProtocol.WrapEthernet(MyWerProtocol.BuildClockRequest(_myWerReaderId)));
            await _writeLock.WaitAsync(); try { await _tcpStream.WriteAsync(request); } finally { _writeLock.Release(); } return; }
        if(_udp!=null) { await _udp.SendAsync(DecoderProtocol.Status); return; }
        // Reached only when no handle is open, including in simulation mode.
        throw new InvalidOperationException("Aucun chronomètre connecté.");
    }

    public async Task RequestMyWerClockAsync(CancellationToken cancellationToken=default)
    {
        // The clock value is not returned here; it arrives through MyWerClockReceived when the
        // decoder answers.
        if (!IsMyWer) throw new InvalidOperationException("Ce chronomètre n'est pas un décodeur MyWER connecté.");
        await SendMyWerAsync(MyWerProtocol.BuildClockRequest(_myWerReaderId), cancellationToken);
    }
    public async Task SetMyWerClockAsync(DateTime targetLocalTime, CancellationToken cancellationToken=default)
    {
        if (!IsMyWer) throw new InvalidOperationException("Ce chronomètre n'est pas un décodeur MyWER connecté.");
        await SendMyWerAsync(MyWerProtocol.BuildClockSet(targetLocalTime,_myWerReaderId), cancellationToken);
    }
    /// <summary>
    /// There is no IsMyWer check here, but SendMyWerAsync still throws when neither MyWER transport
    /// is live.
    /// </summary>
    public Task ResetMyWerAsync(CancellationToken cancellationToken=default) => SendMyWerAsync(MyWerProtocol.BuildReset(_myWerReaderId), cancellationToken);
    public async Task RequestMyWerManualTestAsync(CancellationToken cancellationToken=default)
    {
        // The flag is set before sending, so a reply that arrives while the write is still running
        // is already diverted; on failure it is cleared so a later real passing is not captured.
        Interlocked.Exchange(ref _suppressNextManualPassing,1);
        try { await SendMyWerAsync(MyWerProtocol.BuildManualPassing(_myWerReaderId), cancellationToken); }
        catch { Interlocked.Exchange(ref _suppressNextManualPassing,0); throw; }
    }
    /// <summary>
    /// The lock wait honours cancellation and the lock is released in finally, so a failed write
    /// never leaves it held. Serial takes the raw frame, TCP the Ethernet-wrapped ASCII form, and
    /// both are flushed before returning.
    /// </summary>
    private async Task SendMyWerAsync(byte[] frame, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            if(_activeConnection==ConnectionKind.MyWerSerial && _serial?.IsOpen==true)
            {
                await _serial.BaseStream.WriteAsync(frame.AsMemory(),cancellationToken);
                await _serial.BaseStream.FlushAsync(cancellationToken);
            }
            else if(_activeConnection==ConnectionKind.MyWerTcp && _tcpStream is not null)
            {
                var wrapped = Encoding.ASCII.GetBytes(MyWerProtocol.WrapEthernet(frame));
                await _tcpStream.WriteAsync(wrapped,cancellationToken);
                await _tcpStream.FlushAsync(cancellationToken);
            }
            else throw new InvalidOperationException("La connexion MyWER n'est plus disponible.");
        }
        finally { _writeLock.Release(); }
    }
    public async Task StopAsync()
    {
        // Cancelling first makes the loops' exception filters treat the errors caused by closing
        // handles as cancellation, so they are not reported. Stop bytes go only to the
        // line-protocol serial port and UDP, and errors while sending them are swallowed so
        // disposal always runs.
        _cts?.Cancel(); try { if(_serial?.IsOpen==true){ if(_activeConnection==ConnectionKind.Serial) _serial.Write(DecoderProtocol.Stop,0,DecoderProtocol.Stop.Length); _serial.Close(); } } catch {} try { if(_udp!=null) await _udp.SendAsync(DecoderProtocol.Stop); } catch {}
        // The request stream is completed before the call is disposed. Every handle and
        // per-session field is then reset, which also lets this run with nothing open, as
        // StartAsync does first.
        try { if(_ubidiumPassings!=null) await _ubidiumPassings.RequestStream.CompleteAsync(); } catch {} _ubidiumPassings?.Dispose(); _ubidiumPassings=null; _ubidiumClient=null; _ubidiumChannel?.Dispose(); _ubidiumChannel=null; _tcpStream?.Dispose(); _tcpStream=null; _tcp?.Dispose(); _tcp=null; _myWerTcpIp=""; _myWerTcpPort=0; _udp?.Dispose(); _udp=null; _serial?.Dispose(); _serial=null; _cts?.Dispose(); _cts=null; _activeConnection=ConnectionKind.Simulation; _myWerReaderId=1; _suppressNextManualPassing=0;
        _mylapsP3LoopHealthy = false;
    }
    /// <summary>
    /// The write lock is disposed last, after the transports and loops are stopped; after that, any
    /// MyWER send fails.
    /// </summary>
    public async ValueTask DisposeAsync() { await StopAsync(); _writeLock.Dispose(); }
}
